/*
 * Maps flight events to sound files and plays them through AudioService, mostly without waiting.
 * Paths come from AppAssetService, and the volume passed is the settings percentage, which
 * AudioService scales by the master setting a second time. VIP-only announcements check the
 * mission type and log a skip otherwise. The final passenger-exit step plays its clip to the end
 * on a worker thread, then resets the scenario UI and the boarding and flight-cycle flags in
 * Program.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;

namespace MSFS2024_VIP
{
    public class DialogueManager
    {
        public static object SharedAudioLock => AudioService.SyncRoot;


        public DialogueManager()
        {
        }

        /// <summary>
        /// Fire-and-forget with a 180 ms pause after the clip; the caller does not wait, so
        /// back-to-back calls can overlap. SettingsManager.Settings must be set, since its Volume
        /// is read here.
        /// </summary>
        public void PlaySound(string fileName)
        {
            AudioService.PlayAsync(
                AppAssetService.GetSoundPath(fileName),
                SettingsManager.Settings.Volume / 100f,
                180
            );
        }

        /// <summary>
        /// Same as PlaySound, but blocks until the clip and the pause have finished.
        /// </summary>
        public void PlayBlockingExternal(string fileName, int pauseAfterMs)
        {
            AudioService.PlayBlocking(
                AppAssetService.GetSoundPath(fileName),
                SettingsManager.Settings.Volume / 100f,
                pauseAfterMs
            );
        }

        public bool IsVipMission()
        {
            return ServiceTypeHelper.IsVipCurrent();
        }

        /// <summary>
        /// Guarded by Program.BoardingStarted, so only the first call in a cycle takes effect;
        /// PlayPassengerExitAndReset clears the flag. This method only sets the flag and logs; it
        /// plays no sound.
        /// </summary>
        public void StartBoardingSequence()
        {
            if (Program.BoardingStarted)
            {
                Log("Посадка уже была начата ранее");
                return;
            }

            Program.BoardingStarted = true;
            Log(IsVipMission()
                ? "Начало VIP посадки"
                : "Начало посадочной последовательности");
        }

        public void PlayAcceleration()
        {
            PlaySound("acceleration.wav");
        }

        public void PlayV1Callout() => PlaySound("V1.mp3");
        public void PlayVRCallout() => PlaySound("V2.mp3");
        public void PlayV2Callout() => PlaySound("V3.mp3");
        public void PlayRaising() => PlaySound("raising.wav");
        public void PlayRetractFlaps() => PlaySound("retractflaps.wav");

        public void PlayAltitude1000() => PlaySound("1000.wav");
        public void PlayAltitude3000() => PlaySound("3000.wav");
        public void PlayAltitude5000() => PlaySound("5000.wav");

        public void PlayCruiseStable() => PlaySound("echelon.ogg");

        public void PlayVIPWorkingHeight()
        {
            if (!IsVipMission())
            {
                Log("VIPworkingheight.ogg пропущен: выбран не VIP тип рейса");
                return;
            }

            PlaySound(Path.Combine("VIPflight", "VIPworkingheight.ogg"));
        }

        public void PlayDescentPhase() => PlaySound("decline-phase.mp3");

        public void PlayDescentAnnounce()
        {
            if (!IsVipMission())
            {
                Log("VIPdecline.ogg пропущен: выбран не VIP тип рейса");
                return;
            }

            PlaySound(Path.Combine("VIPflight", "VIPdecline.ogg"));
        }

        public void PlayGoFl100() => PlaySound("goFL100.wav");
        public void PlayDownFl100() => PlaySound("dwnFL100.wav");
        public void PlaySpeedUpWarning() => PlaySound("speedup.wav");

        public void PlayAltitude500() => PlaySound("500.wav");
        public void PlayAltitude300() => PlaySound("300.wav");
        public void PlayAltitude100() => PlaySound("100.wav");
        public void PlayAltitude70() => PlaySound("70.wav");
        public void PlayAltitude50() => PlaySound("50.wav");
        public void PlayAltitude25() => PlaySound("25.wav");
        public void PlayAltitude10() => PlaySound("10.wav");

        public void PlayTouchdown() => PlaySound("knitting.wav");

        /// <summary>
        /// The effective rate in feet per minute picks one of six clips: under 80 gives the first,
        /// up to 150, 250, 350 and 450 give the next four, and anything above 450 gives the last.
        /// For example, 200 fpm plays boarding3.ogg.
        /// </summary>
        public void PlayLandingEvaluationByRate(double effectiveFpm)
        {
            string fileName;
            if (effectiveFpm < 80) fileName = "boarding1.ogg";
            else if (effectiveFpm <= 150) fileName = "boarding2.ogg";
            else if (effectiveFpm <= 250) fileName = "boarding3.ogg";
            else if (effectiveFpm <= 350) fileName = "Boarding4.ogg";
            else if (effectiveFpm <= 450) fileName = "Boarding5.ogg";
            else fileName = "Boarding6.ogg";

            PlaySound(fileName);
        }

        public void PlayPassengerExitAndReset()
        {
            // Runs on a background thread because the final announcement blocks until it ends. The
            // open forms are looked up back on the calling UI thread.
            SynchronizationContext uiContext = SynchronizationContext.Current;
            new Thread(() =>
            {
                try
                {
                    if (IsVipMission())
                    {
                        Log("Финальная последовательность: VIPPasout.ogg");
                        PlayBlockingExternal(Path.Combine("VIPflight", "VIPPasout.ogg"), 400);
                    }
                    else
                    {
                        Log("VIPPasout.ogg пропущен: выбран не VIP тип рейса");
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка финальной последовательности: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Posting to the captured context reads Application.OpenForms on the
                        // thread that owns the forms, and only the first FloatingPanel found is
                        // reset. Any error from posting is swallowed so that the flags below are
                        // still cleared.
                        uiContext.Post(_ =>
                        {
                            foreach (Form form in Application.OpenForms)
                            {
                                if (form is FloatingPanel panel)
                                {
                                    panel.BeginInvoke((Action)(() => panel.ResetScenarioUi(true)));
                                    break;
                                }
                            }
                        }, null);
                    }
                    catch
                    {
                    }

                    // Reset whether the clip played, was skipped or failed. This runs once the UI
                    // reset has been posted, not once it has completed.
                    Program.BoardingStarted = false;
                    Program.BoardingCompleted = false;
                    Program.FlightCycleArmed = false;
                    // Runs last, after the blocking exit clip has finished.
                    Program.PlayClosureTemple();
                }
            }) { IsBackground = true }.Start();
        }

        private void Log(string msg)
        {
            AppLogger.Log("DialogueManager", msg);
        }
    }
}
