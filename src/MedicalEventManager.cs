/*
 * Runs at most one medical-event roll per cycle on a background thread. Start records the UI
 * SynchronizationContext, schedules a moment 60 to 180 seconds ahead and starts the worker. The
 * worker polls until that moment has passed and AudioService is idle, then rolls once with a
 * one-in-three chance; on a hit it posts to the UI thread to start the FloatingPanel's SERV
 * prompt. All flags are shared with Stop and ResetForNewCycle under one lock. After a roll, Start
 * does nothing until ResetForNewCycle clears _playedThisCycle.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    public sealed class MedicalEventManager
    {
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private Thread? _worker;
        private SynchronizationContext? _uiContext;
        /// <summary>
        /// MinValue means no moment is scheduled.
        /// </summary>
        private DateTime _nextPlayAt = DateTime.MinValue;
        private bool _enabled;
        private bool _running;
        /// <summary>
        /// Set when the roll happens, whether it hits or misses. Only ResetForNewCycle clears it.
        /// </summary>
        private bool _playedThisCycle;

        public void Start()
        {
            lock (_sync)
            {
                // A second Start while already running keeps the existing schedule.
                if (_running)
                {
                    return;
                }

                if (_playedThisCycle)
                {
                    return;
                }

                _enabled = true;
                _running = true;
                // Start runs on the UI thread, where the prompt later looks up the panel.
                _uiContext = SynchronizationContext.Current;
                ScheduleNextLocked();

                // A new worker is created only when none is alive; the worker clears _worker
                // itself when it exits.
                if (_worker == null || !_worker.IsAlive)
                {
                    _worker = new Thread(RunLoop)
                    {
                        IsBackground = true
                    };
                    _worker.Start();
                }
            }

            Log("Medical event manager started");
        }

        public void Stop()
        {
            lock (_sync)
            {
                // Stop leaves _playedThisCycle untouched, so a later Start can resume the same
                // cycle if no roll has happened yet.
                _enabled = false;
                _running = false;
                _nextPlayAt = DateTime.MinValue;
            }

            Log("Medical event manager stopped");
        }

        public void ResetForNewCycle()
        {
            lock (_sync)
            {
                _enabled = false;
                _running = false;
                _playedThisCycle = false;
                _nextPlayAt = DateTime.MinValue;
            }
        }

        private void RunLoop()
        {
            int roll = 0;
            while (true)
            {
                bool shouldPlay = false;
                bool shouldSkip = false;
                roll = 0;

                lock (_sync)
                {
                    // Stop, Reset or a finished roll all end the thread here. The worker is
                    // cleared under the lock as it decides to exit, so a later Start creates one.
                    if (!_running || !_enabled || _playedThisCycle)
                    {
                        _worker = null;
                        return;
                    }

                    // Requiring AudioService to be idle defers the roll while other audio plays;
                    // it is not dropped.
                    if (DateTime.Now >= _nextPlayAt && !AudioService.IsBusy)
                    {
                        // Next(1, 4) returns 1, 2 or 3, and only 1 plays, which gives the
                        // one-in-three chance. Either way the cycle is spent and the manager
                        // switches itself off.
                        roll = _random.Next(1, 4);
                        shouldPlay = roll == 1;
                        _playedThisCycle = true;
                        if (!shouldPlay)
                        {
                            shouldSkip = true;
                        }
                        _enabled = false;
                        _running = false;
                        _worker = null;
                    }
                }

                if (shouldSkip)
                {
                    Log($"Medical event skipped by single scenario chance | roll={roll} | chance=1/3");
                    return;
                }

                if (shouldPlay)
                {
                    break;
                }

                // Polls four times a second, so Stop is noticed within about 250 ms.
                Thread.Sleep(250);
            }

            try
            {
                // This runs on a background thread, so the open forms are looked up on the UI
                // thread and panel work is posted to the panel's thread. With no FloatingPanel open
                // the prompt is not shown, yet the cycle is still spent.
                _uiContext.Post(_ =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is FloatingPanel panel)
                        {
                            panel.BeginInvoke(new Action(() => panel.StartServBlinkingForMedicalEvent()));
                            break;
                        }
                    }
                }, null);
                Log($"Medical event SERV prompt started: EventMed1.ogg | roll={roll} | chance=1/3");
            }
            catch (Exception ex)
            {
                Log("Medical event prompt error: " + ex.Message);
            }
        }

        /// <summary>
        /// Next(60, 181) gives 60 to 180 seconds inclusive. The caller must hold _sync, as the name
        /// says, because _random is shared with the worker.
        /// </summary>
        private void ScheduleNextLocked()
        {
            int delaySeconds = _random.Next(60, 181);
            _nextPlayAt = DateTime.Now.AddSeconds(delaySeconds);
        }

        private void Log(string msg)
        {
            AppLogger.Log(nameof(MedicalEventManager), msg);
        }
    }
}
