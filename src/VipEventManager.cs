using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Plays at most one shuffled sound per cycle, 60–180 s after start or reset, on a background
    /// thread that waits while other audio is playing.
    /// </summary>
    public sealed class VipEventManager
    {
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private readonly Queue<string> _remaining = new Queue<string>();

        private readonly string[] _files = new[]
        {
            "VipEvent1.ogg",
            "VipEvent2.ogg",
            "VipEvent3.ogg",
            "VipEvent4.ogg",
            "VipEvent5.ogg"
        };

        private Thread _worker;
        private bool _enabled;
        private bool _running;
        /// <summary>
        /// Once true, the worker exits on its next poll and nothing more plays until
        /// ResetForNewCycle clears it.
        /// </summary>
        private bool _playedThisCycle;
        private DateTime _nextPlayAt = DateTime.MinValue;
        /// <summary>
        /// The timer can be postponed only once per cycle, and never after the event has played.
        /// </summary>
        private bool _timerResetAllowed = true;

        public event Action EventPlayed;
        public event Action<bool> PlaybackStateChanged;

        public bool HasPlayedThisCycle
        {
            get
            {
                lock (_sync)
                    return _playedThisCycle;
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_running)
                    return;

                _enabled = true;
                _running = true;
                _playedThisCycle = false;
                _timerResetAllowed = true;

                _remaining.Clear();
                // Sorting by random keys shuffles the five files.
                foreach (string file in _files.OrderBy(_ => _random.Next()))
                    _remaining.Enqueue(file);

                ScheduleNextLocked();

                // A new worker is created only if none is alive, so repeated starts never run two
                // loops.
                if (_worker == null || !_worker.IsAlive)
                {
                    _worker = new Thread(RunLoop) { IsBackground = true };
                    _worker.Start();
                }
            }

            Log("VIP event manager started");
            WriteStateSnapshot("started");
        }

        public void Stop()
        {
            lock (_sync)
            {
                _enabled = false;
                _running = false;
                _remaining.Clear();
                _nextPlayAt = DateTime.MinValue;
                _timerResetAllowed = true;
            }

            Log("VIP event manager stopped");
            WriteStateSnapshot("stopped");
        }

        public void ResetTimerOnly()
        {
            lock (_sync)
            {
                if (!_running || _playedThisCycle || !_timerResetAllowed)
                    return;

                ScheduleNextLocked();
                _timerResetAllowed = false;
            }

            Log("VIP event timer reset by coffee");
            WriteStateSnapshot("timer_reset");
        }

        /// <summary>
        /// Reshuffles and reschedules, and creates a worker when none is running, as after the
        /// event has played.
        /// </summary>
        public void ResetForNewCycle()
        {
            lock (_sync)
            {
                _enabled = true;
                _running = true;
                _playedThisCycle = false;
                _timerResetAllowed = true;

                _remaining.Clear();
                foreach (string file in _files.OrderBy(_ => _random.Next()))
                    _remaining.Enqueue(file);

                ScheduleNextLocked();

                if (_worker == null || !_worker.IsAlive)
                {
                    _worker = new Thread(RunLoop) { IsBackground = true };
                    _worker.Start();
                }
            }

            Log("VIP event cycle reset");
            WriteStateSnapshot("cycle_reset");
        }

        /// <summary>
        /// Also makes a running worker exit without playing.
        /// </summary>
        public void MarkPlayed()
        {
            lock (_sync)
            {
                _playedThisCycle = true;
                _timerResetAllowed = false;
            }
        }

        /// <summary>
        /// Polls every 250 ms and plays at most one file per run, then returns. It also returns as
        /// soon as the manager is stopped or has played.
        /// </summary>
        public void RunLoop()
        {
            string file;

            while (true)
            {
                file = null;

                lock (_sync)
                {
                    // The worker is cleared under the lock as it decides to exit, so a Start or
                    // reset that follows creates a new one.
                    if (!_running || !_enabled || _playedThisCycle)
                    {
                        _worker = null;
                        return;
                    }

                    // MinValue means "not scheduled".
                    if (_nextPlayAt == DateTime.MinValue)
                        ScheduleNextLocked();

                    if (DateTime.Now < _nextPlayAt)
                        file = null;
                    else if (AudioService.IsBusy)
                        file = null;
                    else
                    {
                        if (_remaining.Count == 0)
                        {
                            _remaining.Clear();
                            foreach (string f in _files.OrderBy(_ => _random.Next()))
                                _remaining.Enqueue(f);
                        }

                        file = _remaining.Dequeue();
                        // Both flags are set under the lock before playback starts, so a timer
                        // reset arriving during playback is refused.
                        _playedThisCycle = true;
                        _timerResetAllowed = false;
                        _worker = null;
                    }
                }

                if (file != null)
                    break;

                Thread.Sleep(250);
            }

            try
            {
                string path = AppAssetService.GetSoundPath(Path.Combine("vipEvent", file));
                WriteStateSnapshot("playing", file);
                PlaybackStateChanged?.Invoke(true);
                // Volume setting 0–100 is scaled to 0.0–1.0; for example, 75 becomes 0.75.
                AudioService.PlayBlocking(path, SettingsManager.Settings.Volume / 100f, 80);
                Log("VIP event played: " + file);
                WriteStateSnapshot("played", file);
                EventPlayed?.Invoke();
            }
            catch (Exception ex)
            {
                Log("VIP event error: " + ex.Message);
            }
            finally
            {
                // Always raised, even after a playback error, so listeners never stay in the
                // playing state.
                PlaybackStateChanged?.Invoke(false);
            }
        }

        private void ScheduleNextLocked()
        {
            // The upper bound is exclusive, so this gives 60 to 180 seconds inclusive.
            int seconds = _random.Next(60, 181);
            _nextPlayAt = DateTime.Now.AddSeconds(seconds);
        }

        private void Log(string msg)
        {
            AppLogger.Log("VipEventManager", msg);
        }

        /// <summary>
        /// Failures are swallowed so that logging can never interrupt playback or scheduling.
        /// </summary>
        private void WriteStateSnapshot(string status, string current = "")
        {
            try
            {
                // Read under the lock, since Start and ResetForNewCycle refill the queue.
                lock (_sync)
                    AppStateLogger.AppendSnapshot("vip_event",
                        new KeyValuePair<string, string>("status", status ?? ""),
                        new KeyValuePair<string, string>("current", current ?? ""),
                        new KeyValuePair<string, string>("played", _playedThisCycle ? "1" : "0"),
                        new KeyValuePair<string, string>("remaining", string.Join(",", _remaining.ToArray())),
                        new KeyValuePair<string, string>("next_at", _nextPlayAt == DateTime.MinValue ? "" : _nextPlayAt.ToString("HH:mm:ss")),
                        new KeyValuePair<string, string>("timer_reset_allowed", _timerResetAllowed ? "1" : "0"));
            }
            catch
            {
            }
        }
    }
}
