/*
 * Plays a spoken checklist of gear, fuel and flaps on a background thread, picking each status
 * clip from the AircraftData passed in. Only one check runs at a time: PerformCheck does nothing
 * while _isRunning is set, and that dropped call never invokes its onComplete. Cancel sets a flag
 * that PlayAndWait reads before and after each blocking clip, so the sequence stops at the next
 * clip boundary. When the thread ends, the finally block clears _isRunning and calls onComplete on
 * that background thread unless a cancel was requested, including after a logged exception.
 */
using System;
using System.IO;
using System.Threading;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Проверка систем.
    /// Воспроизводит озвучку статуса Шасси, Топлива, Закрылков, вызывает onComplete по завершении.
    /// </summary>
    public static class SystemsChecker
    {
        /// <summary>
        /// Read and written only under _sync together with _cancelRequested, so start, cancel and
        /// finish see a consistent pair.
        /// </summary>
        private static bool _isRunning = false;
        private static bool _cancelRequested = false;
        private static readonly object _sync = new object();

        public static void Cancel()
        {
            lock (_sync)
            {
                // A cancel issued while no check is running has no lasting effect, because
                // PerformCheck clears the flag when a new run starts.
                _cancelRequested = true;
            }
        }

        public static void PerformCheck(AircraftData data, Action onComplete)
        {
            lock (_sync)
            {
                if (_isRunning) return;
                _isRunning = true;
                // Reset here so an earlier Cancel does not abort the new run.
                _cancelRequested = false;
            }

            var t = new Thread(() =>
            {
                try
                {
                    Log("Start systems check");

                    if (!PlayAndWait("Checkingsystems1.wav", 350)) return;

                    if (!PlayAndWait("Gear.wav", 250)) return;
                    if (data.GearUp)
                    {
                        if (!PlayAndWait("Gearnorm.wav", 300)) return;
                    }
                    else
                    {
                        if (!PlayAndWait("Gearoff.wav", 300)) return; // "Шасси выпущены"
                    }

                    if (!PlayAndWait("Fuel.wav", 250)) return;
                    var f = data.FuelPercent;
                    // Fuel bands are checked from the top down, so each branch covers its bound up
                    // to the previous one: 55 fails 90 and 60, passes 47 and plays Fuel50.wav, and
                    // anything below 30 plays Fuel0.wav.
                    if (f >= 90.0)
                    {
                        if (!PlayAndWait("Fuel100.wav", 300)) return;
                    }
                    else if (f >= 60.0)
                    {
                        if (!PlayAndWait("Fuelnorm.wav", 300)) return;
                    }
                    else if (f >= 47.0)
                    {
                        if (!PlayAndWait("Fuel50.wav", 300)) return;
                    }
                    else if (f >= 30.0)
                    {
                        if (!PlayAndWait("Fuel45.wav", 300)) return;
                    }
                    else
                    {
                        if (!PlayAndWait("Fuel0.wav", 300)) return;
                    }

                    if (!PlayAndWait("Flaps.wav", 250)) return;
                    var flap = data.FlapsPercent;
                    // Flap bands use inclusive upper bounds, so a fraction between bounds falls to
                    // the next band: 9.5 is above 9.0 and plays Flaps15.wav, and anything above 45
                    // plays Flaps100.wav.
                    if (flap < 1.0)
                    {
                        if (!PlayAndWait("Flapsoff.wav", 300)) return;
                    }
                    else if (flap <= 9.0)
                    {
                        if (!PlayAndWait("Flaps10.wav", 300)) return;
                    }
                    else if (flap <= 14.0)
                    {
                        if (!PlayAndWait("Flaps15.wav", 300)) return;
                    }
                    else if (flap <= 24.0)
                    {
                        if (!PlayAndWait("Flaps20.wav", 300)) return;
                    }
                    else if (flap <= 29.0)
                    {
                        if (!PlayAndWait("Flaps25.wav", 300)) return;
                    }
                    else if (flap <= 39.0)
                    {
                        if (!PlayAndWait("Flaps30.wav", 300)) return;
                    }
                    else if (flap <= 45.0)
                    {
                        if (!PlayAndWait("Flaps40.wav", 300)) return;
                    }
                    else
                    {
                        if (!PlayAndWait("Flaps100.wav", 300)) return;
                    }

                    if (!PlayAndWait("Checkingsend.wav", 200)) return;

                    Log("Systems check complete");
                }
                catch (Exception ex)
                {
                    Log("Systems check error: " + ex.Message);
                }
                finally
                {
                    // State is read and cleared under the lock before onComplete runs, so the
                    // callback can start a new check at once.
                    bool wasCanceled;
                    lock (_sync)
                    {
                        _isRunning = false;
                        wasCanceled = _cancelRequested;
                    }

                    if (wasCanceled)
                    {
                        Log("Systems check canceled");
                    }
                    else
                    {
                        // Runs on the background thread, so a callback that touches WinForms
                        // controls has to marshal to the UI thread; its exceptions are logged and
                        // not rethrown.
                        try { onComplete?.Invoke(); } catch (Exception ex) { Log("onComplete error: " + ex.Message); }
                    }
                }
            })
            { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Returns false when a cancel is seen before the clip starts or after PlayBlocking
        /// returns, and callers return at once on false. Clips come from the Checkin sound
        /// subfolder and play at the main volume scaled to 0–1.
        /// </summary>
        private static bool PlayAndWait(string fileName, int pauseAfterMs)
        {
            if (IsCancelRequested()) return false;

            var path = AppAssetService.GetSoundPath(Path.Combine("Checkin", fileName));
            AudioService.PlayBlocking(path,
                SettingsManager.Settings.Volume / 100f, pauseAfterMs);

            return !IsCancelRequested();
        }

        private static bool IsCancelRequested()
        {
            lock (_sync) return _cancelRequested;
        }

        private static void Log(string msg)
        {
            AppLogger.Log("SystemsChecker", msg);
        }
    }
}
