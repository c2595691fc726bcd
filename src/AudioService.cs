/*
 * Plays sound files through DirectSound on the calling thread, scaling each clip by the master
 * volume setting and by its per-file gain. Blocking playback polls until the clip ends, and the
 * async variants hand the same work to BackgroundTaskRunner; UI effects are also throttled per
 * file. Every live output is registered so that StopAll can cut it off, and
 * StopScenarioPlaybackTail also refuses new clips for a while. A shared lock guards the output
 * list and the count of clips playing, which IsBusy reports.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MSFS2024_VIP
{
    public static class AudioService
    {
        /// <summary>
        /// A UI effect is ignored if the same file started less than 160 ms ago, even when that
        /// earlier playback has already ended.
        /// </summary>
        private const int UiEffectCooldownMs = 160;

        private static readonly object _audioLock = new object();
        private static readonly object _uiEffectLock = new object();
        private static readonly List<IWavePlayer> _activeOutputs = new List<IWavePlayer>();
        private static readonly Dictionary<string, DateTime> _lastUiEffectPlayedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths of UI effects still playing; a second request for one of them is dropped rather
        /// than overlapping it.
        /// </summary>
        private static readonly HashSet<string> _activeUiEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _activePlaybackCount = 0;
        private static DateTime _suppressPlaybackUntilUtc = DateTime.MinValue;

        public static object SyncRoot
        {
            get { return _audioLock; }
        }

        public static bool IsBusy
        {
            get
            {
                lock (_audioLock)
                {
                    return _activePlaybackCount > 0;
                }
            }
        }

        /// <summary>
        /// Scales by Volume/100 clamped to 0..1 and treats null settings as 100%; for example, a
        /// volume of 0.8 at a setting of 80 gives 0.64.
        /// </summary>
        private static float ApplyMasterVolume(float volume)
        {
            int percent = SettingsManager.Settings != null ? SettingsManager.Settings.Volume : 100;
            float master = Math.Max(0f, Math.Min(1f, percent / 100f));

            float result = volume * master;
            if (result < 0f) result = 0f;
            if (result > 1f) result = 1f;
            return result;
        }


        /// <summary>
        /// The gain may exceed 1, but the result is clamped to 1. For example, 0.64 times 1.5 gives
        /// 0.96, while 0.8 times 1.5 is capped at 1.
        /// </summary>
        private static float ApplyAudioGain(string fullPath, float volume, bool isUiEffect)
        {
            float gain = isUiEffect
                ? AudioGainManager.GetUiEffectGainForFile(fullPath)
                : AudioGainManager.GetGainForFile(fullPath);

            float result = volume * gain;
            if (result < 0f) result = 0f;
            if (result > 1f) result = 1f;
            return result;
        }

        private static bool IsPlaybackSuppressed()
        {
            return DateTime.UtcNow < _suppressPlaybackUntilUtc;
        }

        /// <summary>
        /// Returns after the clip finishes plus pauseAfterMs. Suppression, a missing file and any
        /// playback error all return silently, and the master volume is applied before the file
        /// gain.
        /// </summary>
        public static void PlayBlocking(string fullPath, float volume, int pauseAfterMs = 120)
        {
            if (IsPlaybackSuppressed()) return;
            if (!File.Exists(fullPath)) return;

            try
            {
                PlayInternal(fullPath, ApplyAudioGain(fullPath, ApplyMasterVolume(volume), false), 50);

                if (pauseAfterMs > 0)
                    Thread.Sleep(pauseAfterMs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once; each clip plays on its own task, so several calls overlap rather than
        /// queue.
        /// </summary>
        public static void PlayAsync(string fullPath, float volume, int pauseAfterMs = 120)
        {
            BackgroundTaskRunner.Run("AudioService", delegate
            {
                if (IsPlaybackSuppressed()) return;
                PlayBlocking(fullPath, volume, pauseAfterMs);
            });
        }

        public static void PlayUiEffectAsync(string fullPath, float volume)
        {
            if (IsPlaybackSuppressed()) return;
            // The path is made absolute so that the same file reached through different relative
            // paths shares one cooldown and one active entry.
            string normalizedPath = Path.GetFullPath(fullPath);

            lock (_uiEffectLock)
            {
                DateTime now = DateTime.Now;

                if (_activeUiEffects.Contains(normalizedPath))
                    return;

                if (_lastUiEffectPlayedAt.TryGetValue(normalizedPath, out DateTime previousPlayedAt) &&
                    (now - previousPlayedAt).TotalMilliseconds < UiEffectCooldownMs)
                    return;

                _lastUiEffectPlayedAt[normalizedPath] = now;
                _activeUiEffects.Add(normalizedPath);
            }

            BackgroundTaskRunner.Run("AudioService", delegate
            {
                try
                {
                    if (!File.Exists(normalizedPath))
                        return;

                    PlayInternal(normalizedPath, ApplyAudioGain(normalizedPath, ApplyMasterVolume(volume), true), 10);
                }
                catch
                {
                }
                finally
                {
                    // Removed in finally so that a missing file or failed playback does not block
                    // this effect from ever playing again.
                    lock (_uiEffectLock)
                    {
                        _activeUiEffects.Remove(normalizedPath);
                    }
                }
            });
        }

        /// <summary>
        /// Stopping an output ends the polling loop in PlayInternal, which then disposes it; errors
        /// from Stop are ignored.
        /// </summary>
        public static void StopAll()
        {
            lock (_audioLock)
            {
                foreach (var output in _activeOutputs.ToArray())
                {
                    try { output.Stop(); } catch { }
                }
            }
        }

        public static void StopScenarioPlaybackTail(int suppressMs = 5000)
        {
            // Negative values count as zero. StopAll ends clips already playing, while the
            // timestamp refuses new ones, including PlayAsync requests still waiting to run.
            _suppressPlaybackUntilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, suppressMs));
            StopAll();
        }

        /// <summary>
        /// Counts as busy for its whole run, even for an unsupported extension, which plays
        /// nothing. sleepMs sets how often the end of playback is polled: 50 ms for normal clips
        /// and 10 ms for UI effects.
        /// </summary>
        private static void PlayInternal(string fullPath, float volume, int sleepMs)
        {
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();

            lock (_audioLock)
            {
                _activePlaybackCount++;
            }

            try
            {
                if (ext == ".wav" || ext == ".mp3")
                {
                    using (var reader = new AudioFileReader(fullPath))
                    using (var output = new DirectSoundOut())
                    {
                        RegisterOutput(output);

                        ISampleProvider provider = reader.ToSampleProvider();
                        provider = new VolumeSampleProvider(provider) { Volume = volume };

                        output.Init(provider);
                        output.Play();

                        // Blocks the calling thread until the clip ends or StopAll stops the
                        // output.
                        while (output.PlaybackState == PlaybackState.Playing)
                            Thread.Sleep(sleepMs);

                        UnregisterOutput(output);
                    }
                }
                else if (ext == ".ogg")
                {
                    using (var reader = new VorbisWaveReader(fullPath))
                    using (var output = new DirectSoundOut())
                    {
                        RegisterOutput(output);

                        ISampleProvider provider = reader.ToSampleProvider();
                        provider = new VolumeSampleProvider(provider) { Volume = volume };

                        output.Init(provider);
                        output.Play();

                        while (output.PlaybackState == PlaybackState.Playing)
                            Thread.Sleep(sleepMs);

                        UnregisterOutput(output);
                    }
                }
            }
            finally
            {
                lock (_audioLock)
                {
                    _activePlaybackCount = Math.Max(0, _activePlaybackCount - 1);
                }
            }
        }

        private static void RegisterOutput(IWavePlayer output)
        {
            lock (_audioLock)
            {
                _activeOutputs.Add(output);
            }
        }

        private static void UnregisterOutput(IWavePlayer output)
        {
            lock (_audioLock)
            {
                _activeOutputs.Remove(output);
            }
        }
    }
}
