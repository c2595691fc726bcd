/*
 * Plays short cabin-thought clips in a shuffled order, so that none repeats until all four have
 * played.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MSFS2024_VIP
{
    public class CoffeeThoughtManager
    {
        private readonly Random _random = new Random();
        private readonly List<string> _remaining = new List<string>();
        private readonly string[] _files = new[]
        {
            "AICofe.ogg",
            "AIquietly.ogg",
            "AIthought.ogg",
            "AIthoughts.ogg"
        };

        public string PlayNextBlocking(float volume)
        {
            string file = NextFile();
            string path = AppAssetService.GetSoundPath(Path.Combine("EventNormal", file));
            AudioService.PlayBlocking(path, volume, 180);
            return file;
        }

        /// <summary>
        /// Picks a random entry from the remaining list and removes it. When the list is empty it
        /// is refilled, so the next round may begin with the file that ended the last one.
        /// </summary>
        private string NextFile()
        {
            if (_remaining.Count == 0)
            {
                _remaining.AddRange(_files);
            }

            int index = _random.Next(_remaining.Count);
            string value = _remaining[index];
            _remaining.RemoveAt(index);
            return value;
        }
    }
}
