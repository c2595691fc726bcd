/*
 * Works out a per-file loudness correction so that clips play at a similar level. A scan walks the
 * Sounds folder beside the executable and a runtime copy under application data. It decodes each
 * wav, mp3 or ogg file, measures its RMS and stores the gain needed to reach a target taken from
 * settings. Results persist in a JSON cache keyed by lower-cased full path, which is loaded on
 * first use and saved after any scan that changed something. Playback asks for a gain by path and
 * gets 1.0 when the feature is off or the file has not been analysed.
 */
using NAudio.Wave;
using NAudio.Vorbis;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MSFS2024_VIP
{
    public static class AudioGainManager
    {
        /// <summary>
        /// Length and LastWriteUtcTicks tell whether a cached entry still matches the file on disk,
        /// and TargetRms whether its gain was computed for the current target. If any differs, the
        /// file is analysed again.
        /// </summary>
        private sealed class AudioGainCacheEntry
        {
            public long Length { get; set; }
            public long LastWriteUtcTicks { get; set; }
            public double Rms { get; set; }
            public double TargetRms { get; set; }
            public double Gain { get; set; } = 1.0;
        }

        /// <summary>
        /// Gains are clamped to this range both when computed and again when read, so a quiet clip
        /// is boosted at most 1.8 times and a loud one is cut to no less than 0.6.
        /// </summary>
        private const double MinimumGain = 0.60;
        private const double MaximumGain = 1.80;
        /// <summary>
        /// A lower ceiling for UI effects, applied by GetUiEffectGainForFile on top of the normal
        /// clamp.
        /// </summary>
        private const double UiEffectMaximumGain = 1.15;
        /// <summary>
        /// The limit counts individual samples across all channels, so it covers about 60 seconds
        /// of 44.1 kHz stereo audio but the full 120 seconds of 44.1 kHz mono.
        /// </summary>
        private const int MaxAnalysisSamples = 44100 * 120;

        private static readonly object CacheLock = new object();
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "audio_gain_cache.json");

        private static readonly string RuntimeSoundsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "runtime-assets",
            "Sounds");

        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".wav",
            ".mp3",
            ".ogg"
        };

        private static Dictionary<string, AudioGainCacheEntry> _cache =
            new Dictionary<string, AudioGainCacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// _loaded is checked once without the lock and again inside it, so concurrent first
        /// callers read the cache file only once.
        /// </summary>
        private static bool _loaded;
        private static bool _scanStarted;

        /// <summary>
        /// Queues ScanSoundsFolder on the thread pool; once the flag is set, later calls return at
        /// once. Errors are logged rather than thrown.
        /// </summary>
        public static void StartBackgroundScan()
        {
            if (_scanStarted) return;
            _scanStarted = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ScanSoundsFolder();
                }
                catch (Exception ex)
                {
                    AppLogger.Log("AudioGainManager", "audio gain scan error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs synchronously and does nothing when auto gain is disabled. A file that fails to
        /// decode is logged and skipped, and the cache is saved only if at least one entry changed.
        /// </summary>
        public static void ScanSoundsFolder()
        {
            if (!IsEnabled()) return;

            EnsureLoaded();

            var folders = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds"),
                RuntimeSoundsFolder
            };

            bool changed = false;

            foreach (var folder in folders)
            {
                if (!Directory.Exists(folder)) continue;

                foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    if (!SupportedExtensions.Contains(Path.GetExtension(file))) continue;

                    try
                    {
                        string key = NormalizeKey(file);
                        var info = new FileInfo(file);

                        lock (CacheLock)
                        {
                            // If size, write time and target are unchanged, the file is skipped, so
                            // only new or edited files pay the decoding cost.
                            if (_cache.TryGetValue(key, out var old) &&
                                old.Length == info.Length &&
                                old.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks &&
                                old.TargetRms == GetTargetRms())
                            {
                                continue;
                            }
                        }

                        // Decoding runs outside the lock so that GetGainForFile callers are not
                        // held up; if it throws, any older entry for the file stays in place.
                        var entry = AnalyzeFile(file, info);

                        lock (CacheLock)
                        {
                            _cache[key] = entry;
                        }

                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Log("AudioGainManager", "audio gain analyze error: " + Path.GetFileName(file) + " | " + ex.Message);
                    }
                }
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// Returns the cached gain clamped to 0.6..1.8. It returns 1.0 when the feature is
        /// disabled, the path is blank or the file has no entry yet, so a clip played before the
        /// scan reaches it plays unadjusted.
        /// </summary>
        public static float GetGainForFile(string path)
        {
            if (!IsEnabled()) return 1.0f;
            if (string.IsNullOrWhiteSpace(path)) return 1.0f;

            EnsureLoaded();

            string key = NormalizeKey(path);

            lock (CacheLock)
            {
                if (_cache.TryGetValue(key, out var entry))
                {
                    return ClampGain(entry.Gain, false);
                }
            }

            return 1.0f;
        }

        /// <summary>
        /// Same as GetGainForFile but capped at 1.15; for example, a stored 1.5 becomes 1.15 while
        /// 0.7 is returned unchanged.
        /// </summary>
        public static float GetUiEffectGainForFile(string path)
        {
            float gain = GetGainForFile(path);
            if (gain > UiEffectMaximumGain) gain = (float)UiEffectMaximumGain;
            return gain;
        }

        /// <summary>
        /// A null settings object counts as enabled, which matches the default of true in
        /// AppSettings.
        /// </summary>
        private static bool IsEnabled()
        {
            return SettingsManager.Settings == null || SettingsManager.Settings.EnableAutoAudioGain;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;

            lock (CacheLock)
            {
                if (_loaded) return;

                try
                {
                    if (File.Exists(CachePath))
                    {
                        string json = File.ReadAllText(CachePath);
                        // A cache file holding only the JSON literal null deserialises to null, so
                        // an empty cache is used; any read or parse error in the catch below does
                        // the same.
                        _cache = JsonConvert.DeserializeObject<Dictionary<string, AudioGainCacheEntry>>(json)
                                 ?? new Dictionary<string, AudioGainCacheEntry>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    _cache = new Dictionary<string, AudioGainCacheEntry>(StringComparer.OrdinalIgnoreCase);
                }

                // Set even after a failed load, so a corrupt file is not reread; the next Save
                // overwrites it.
                _loaded = true;
            }
        }

        private static void Save()
        {
            lock (CacheLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                    string json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                    File.WriteAllText(CachePath, json);
                }
                catch (Exception ex)
                {
                    AppLogger.Log("AudioGainManager", "audio gain cache save error: " + ex.Message);
                }
            }
        }

        private static AudioGainCacheEntry AnalyzeFile(string path, FileInfo info)
        {
            double rms = CalculateRms(path);
            double targetRms = GetTargetRms();
            // Gain is the target divided by the measured RMS. With the default target of 0.153, a
            // clip at RMS 0.10 gets 1.53, and one at 0.30 gets 0.51, which is clamped to 0.6.
            // Near-silent files keep 1.0 so that the division cannot produce a huge or infinite
            // result.
            double rawGain = rms > 0.000001 ? targetRms / rms : 1.0;

            return new AudioGainCacheEntry
            {
                Length = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                Rms = rms,
                TargetRms = targetRms,
                Gain = ClampGain(rawGain, false)
            };
        }

        private static double CalculateRms(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();

            if (ext == ".ogg")
            {
                using (var reader = new VorbisWaveReader(path))
                {
                    return CalculateRms(reader.ToSampleProvider());
                }
            }

            using (var reader = new AudioFileReader(path))
            {
                return CalculateRms(reader.ToSampleProvider());
            }
        }

        private static double CalculateRms(ISampleProvider provider)
        {
            // The buffer holds about one second of interleaved samples, never fewer than 1024, so
            // each pass of the loop reads roughly one second.
            float[] buffer = new float[Math.Max(1024, provider.WaveFormat.SampleRate * provider.WaveFormat.Channels)];
            double sum = 0.0;
            long count = 0;

            while (count < MaxAnalysisSamples)
            {
                int needed = (int)Math.Min(buffer.Length, MaxAnalysisSamples - count);
                int read = provider.Read(buffer, 0, needed);

                if (read <= 0) break;

                for (int i = 0; i < read; i++)
                {
                    double v = buffer[i];
                    sum += v * v;
                }

                count += read;
            }

            // RMS is the square root of the mean squared sample value over all channels. An empty
            // stream gives 0, which AnalyzeFile turns into a gain of 1.0.
            if (count == 0) return 0.0;
            return Math.Sqrt(sum / count);
        }

        private static double GetTargetRms()
        {
            double targetVoice = SettingsManager.Settings != null ? SettingsManager.Settings.TargetVoiceVolume : 0.85;
            // The setting is clamped to 0.10..1.00, so the target RMS ranges from 0.018 to 0.18.
            targetVoice = Math.Max(0.10, Math.Min(1.00, targetVoice));

            // Слишком низкие/высокие файлы корректируются в пределах MinimumGain..MaximumGain.
            return 0.18 * targetVoice;
        }

        private static float ClampGain(double gain, bool isUiEffect)
        {
            double maxGain = isUiEffect ? UiEffectMaximumGain : MaximumGain;

            if (gain < MinimumGain) gain = MinimumGain;
            if (gain > maxGain) gain = maxGain;

            return (float)gain;
        }

        /// <summary>
        /// Keys are full paths in lower case, so a lookup matches however the caller cased or wrote
        /// the path. If the path cannot be resolved, the raw text is lower-cased instead, and null
        /// becomes an empty key.
        /// </summary>
        private static string NormalizeKey(string path)
        {
            try
            {
                return Path.GetFullPath(path).ToLowerInvariant();
            }
            catch
            {
                return (path ?? "").ToLowerInvariant();
            }
        }
    }
}
