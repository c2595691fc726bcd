/*
 * Process entry point and home of the app's shared static state. Main first looks for an update
 * plan; if one exists, the run acts only as an updater that copies downloaded files over the
 * install and relaunches. Otherwise it turns leftover update result or error files into a pending
 * notice and starts licensing. It also checks that the SimConnect assembly loads before a launch
 * is consumed, wires the phase, random-event and dialogue managers, and runs MainForm. Forms read
 * static flags such as BoardingStarted and FlightCycleArmed, and ResetScenarioAndClosePanel
 * returns them to the idle state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    internal static class Program
    {
        // Глобальные менеджеры (доступны всем формам)
        public static FlightPhaseManager? PhaseManager;
        public static RandomEventsManager? EventsManager;
        public static DialogueManager? DialogueManager;

        /// <summary>
        /// ResetScenarioAndClosePanel clears these four scenario fields together, along with the
        /// mission-type lock.
        /// </summary>
        public static bool BoardingStarted = false;
        public static bool BoardingCompleted = false;
        public static bool FlightCycleArmed = false; // Разрешает работу фазового движка и автоматики полета
        public static string ActiveMissionType = "";
        /// <summary>
        /// Filled during startup by the update and license checks. ShowPendingStartupNotice shows
        /// it once and then clears it.
        /// </summary>
        public static string PendingStartupNotice { get; private set; } = "";
        public static string PendingStartupNoticeTitle { get; private set; } = "Уведомление";
        /// <summary>
        /// These files in the app folder carry state between the running app, the updater run and
        /// the next normal start.
        /// </summary>
        private const string UpdatePlanFileName = "update-plan.txt";
        private const string UpdateResultFileName = "update-result.txt";
        private const string UpdateErrorFileName = "update-error.txt";

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Registered first so any later load of the SimConnect assembly can fall back to
                // the app folder.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveLocalAssembly;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Updater mode returns before license startup, so an update run consumes no launch
                // and opens no window except an error box.
                if (TryRunUpdaterMode())
                {
                    return;
                }

                // The result notice is read before the error notice. Both assign
                // PendingStartupNotice, so if both files exist the error text replaces the update
                // message.
                CapturePostUpdateNotice();
                CapturePostUpdateError();

                AudioGainManager.StartBackgroundScan();
                LicenseManager.InitializeProtection();
                // License messages are appended to any update notice captured above.
                if (LicenseManager.ServerUnavailableOnStartup)
                {
                    QueueStartupNotice(LicenseManager.StartupBlockMessage, "Проверка лицензии недоступна");
                }

                string simConnectStartupError;
                // SimConnect is tested before ConsumeLaunchOnce, so a missing or broken DLL ends
                // the process without spending a launch, as the message tells the user.
                if (!IsSimConnectAssemblyUsable(out simConnectStartupError))
                {
                    LicenseDiagnostics.Write("startup blocked | simconnect unavailable before launch consume | " + (simConnectStartupError ?? "").Replace(Environment.NewLine, " "));
                    MessageBox.Show(
                        "Не удалось запустить модуль связи с Microsoft Flight Simulator (SimConnect)." + Environment.NewLine + Environment.NewLine +
                        "Устройство уже проверено на сервере, демо-запуск не списан." + Environment.NewLine + Environment.NewLine +
                        "Что можно проверить:" + Environment.NewLine +
                        "1. Архив распакован полностью в одну папку." + Environment.NewLine +
                        "2. На этом ПК установлен Microsoft Flight Simulator или SimConnect runtime." + Environment.NewLine +
                        "3. Антивирус не заблокировал файл Microsoft.FlightSimulator.SimConnect.dll." + Environment.NewLine + Environment.NewLine +
                        "Техническая причина:" + Environment.NewLine +
                        simConnectStartupError,
                        "SimConnect недоступен",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                LicenseManager.ConsumeLaunchOnce();
                LicenseManager.StartRuntimeSession();
                // Checked again after the runtime session starts; QueueStartupNotice appends
                // rather than replaces.
                if (LicenseManager.ServerUnavailableOnStartup)
                {
                    QueueStartupNotice(LicenseManager.StartupBlockMessage, "Проверка лицензии недоступна");
                }

                // инициализация глобальных менеджеров
                PhaseManager = new FlightPhaseManager();
                EventsManager = new RandomEventsManager();
                DialogueManager = new DialogueManager();

                // при смене фазы автоматически обновлять рандом
                PhaseManager.PhaseChanged += EventsManager.OnPhaseChanged;

                // воспроизведение события
                EventsManager.EventTriggered += (RandomEvent ev) =>
                {
                    // Events still fire while the flight cycle is not armed; they are just not
                    // played.
                    if (FlightCycleArmed)
                    {
                        DialogueManager.PlaySound(ev.SoundFile);
                    }
                };

                // Blocks until MainForm closes. The finally block then stops the runtime session
                // on both normal exit and an exception.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                try
                {
                    LicenseManager.StopRuntimeSession();
                    Thread.Sleep(150);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Message and title are copied and reset before the box opens, so a second call while the
        /// modal box is up finds nothing to show.
        /// </summary>
        public static void ShowPendingStartupNotice(IWin32Window owner)
        {
            if (string.IsNullOrWhiteSpace(PendingStartupNotice))
            {
                return;
            }

            string message = PendingStartupNotice;
            string title = string.IsNullOrWhiteSpace(PendingStartupNoticeTitle)
                ? "Уведомление"
                : PendingStartupNoticeTitle;
            PendingStartupNotice = "";
            PendingStartupNoticeTitle = "Уведомление";
            MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Appends with a blank line between notices, and the latest non-blank title wins. Example:
        /// an update notice followed by a license message shows both texts under the license title.
        /// </summary>
        private static void QueueStartupNotice(string message, string title)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(PendingStartupNotice))
            {
                PendingStartupNotice += Environment.NewLine + Environment.NewLine;
            }

            PendingStartupNotice += message;
            if (!string.IsNullOrWhiteSpace(title))
            {
                PendingStartupNoticeTitle = title;
            }
        }

        /// <summary>
        /// Answers only for the SimConnect assembly; any other name returns null so normal
        /// resolution carries on. It loads the first file that exists in the app folder, then in
        /// its Lib subfolder. Any exception also returns null.
        /// </summary>
        private static Assembly? ResolveLocalAssembly(object? sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName assemblyName = new AssemblyName(args.Name);
                if (!string.Equals(assemblyName.Name, "Microsoft.FlightSimulator.SimConnect", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] candidates =
                {
                    Path.Combine(baseDir, "Microsoft.FlightSimulator.SimConnect.dll"),
                    Path.Combine(baseDir, "Lib", "Microsoft.FlightSimulator.SimConnect.dll")
                };

                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return Assembly.LoadFrom(candidate);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The plan holds five lines: source folder, target folder, exe to restart, version text
        /// and the PID to wait for. Fewer lines throw, and Main's catch shows that as an error box.
        /// A non-numeric PID leaves waitPid at 0, so there is no wait. The plan is deleted before
        /// copying, so the next start runs normally even if the copy fails.
        /// </summary>
        private static bool TryRunUpdaterMode()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string planFile = Path.Combine(appDir, UpdatePlanFileName);
            if (!File.Exists(planFile))
            {
                return false;
            }

            string[] lines = File.ReadAllLines(planFile);
            if (lines.Length < 5)
            {
                throw new InvalidDataException("Некорректный план обновления.");
            }

            string sourceDir = lines[0];
            string targetDir = lines[1];
            string restartExe = lines[2];
            string restartVersion = lines[3];
            int.TryParse(lines[4], out int waitPid);

            try
            {
                File.Delete(planFile);
            }
            catch
            {
            }

            RunUpdaterMode(sourceDir, targetDir, restartExe, restartVersion, waitPid);
            return true;
        }

        /// <summary>
        /// If the version text is empty or unreadable, the file is still deleted and no notice is
        /// queued.
        /// </summary>
        private static void CapturePostUpdateNotice()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string resultFile = Path.Combine(baseDir, UpdateResultFileName);
            if (!File.Exists(resultFile))
            {
                return;
            }

            string version = "";
            try
            {
                version = File.ReadAllText(resultFile).Trim();
            }
            catch
            {
            }

            try
            {
                File.Delete(resultFile);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            PendingStartupNotice =
                "Программа обновлена до версии " + version + "." + Environment.NewLine +
                "Можно продолжать полет.";
        }

        /// <summary>
        /// Unlike the result file, an empty error file still produces a notice with a default
        /// explanation.
        /// </summary>
        private static void CapturePostUpdateError()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string errorFile = Path.Combine(baseDir, UpdateErrorFileName);
            if (!File.Exists(errorFile))
            {
                return;
            }

            string message = "";
            try
            {
                message = File.ReadAllText(errorFile).Trim();
            }
            catch
            {
            }

            try
            {
                File.Delete(errorFile);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Не удалось заменить файлы программы во время автообновления.";
            }

            PendingStartupNotice =
                "Автообновление не завершилось." + Environment.NewLine +
                message + Environment.NewLine + Environment.NewLine +
                "Проверьте права на папку установки и при необходимости обновите программу вручную.";
        }

        /// <summary>
        /// Waits up to 25 s for the old process to exit, so its files are released. Then it copies
        /// with up to 25 tries spaced 400 ms apart, writes the result file that the next start
        /// turns into a notice, and launches the app. Any failure ends in a warning box.
        /// </summary>
        private static void RunUpdaterMode(string sourceDir, string targetDir, string restartExe, string restartVersion, int waitPid)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
                {
                    throw new DirectoryNotFoundException("Не найдена папка с загруженным обновлением.");
                }

                if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
                {
                    throw new DirectoryNotFoundException("Не найдена папка программы для обновления.");
                }

                if (waitPid > 0)
                {
                    WaitForProcessExit(waitPid, 25000);
                }

                CopyDirectoryContentsWithRetry(sourceDir, targetDir, 25, 400);

                if (string.IsNullOrWhiteSpace(restartExe))
                {
                    // A blank restart path defaults to the exe in the target folder.
                    restartExe = Path.Combine(targetDir, "FlightMSFS.exe");
                }

                try
                {
                    File.WriteAllText(Path.Combine(targetDir, UpdateResultFileName), restartVersion ?? "");
                }
                catch
                {
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = restartExe,
                    WorkingDirectory = Path.GetDirectoryName(restartExe) ?? targetDir,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось завершить автоматическое обновление." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Ошибка обновления",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private static void WaitForProcessExit(int processId, int timeoutMs)
        {
            try
            {
                using Process proc = Process.GetProcessById(processId);
                proc.WaitForExit(timeoutMs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each retry repeats the whole copy. File.Copy overwrites, so files copied by an earlier
        /// attempt are simply written again. After the last failure, the last exception is
        /// rethrown. With maxAttempts of zero or less, it returns without copying.
        /// </summary>
        private static void CopyDirectoryContentsWithRetry(string sourceDir, string targetDir, int maxAttempts, int delayMs)
        {
            Exception? lastEx = null;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    CopyDirectoryContents(sourceDir, targetDir);
                    return;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Thread.Sleep(delayMs);
                }
            }

            if (lastEx != null)
            {
                throw lastEx;
            }
        }

        private static void CopyDirectoryContents(string sourceDir, string targetDir)
        {
            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relative = dir.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetDir, relative));
            }

            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string dest = Path.Combine(targetDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? targetDir);

                File.Copy(file, dest, true);
            }
        }

        /// <summary>
        /// Loads the first candidate that exists and asks for the SimConnect type with throwOnError
        /// set to true. A missing type or a bad image therefore lands in the catch, and its message
        /// becomes the error. If the first candidate fails, the method returns false without trying
        /// the Lib copy.
        /// </summary>
        private static bool IsSimConnectAssemblyUsable(out string error)
        {
            error = "";
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "Microsoft.FlightSimulator.SimConnect.dll"),
                Path.Combine(baseDir, "Lib", "Microsoft.FlightSimulator.SimConnect.dll")
            };

            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    Assembly assembly = Assembly.LoadFrom(candidate);
                    Type? simConnectType = assembly.GetType("Microsoft.FlightSimulator.SimConnect.SimConnect", true);
                    if (simConnectType != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            error = "Файл Microsoft.FlightSimulator.SimConnect.dll не найден рядом с FlightMSFS.exe.";
            return false;
        }

        /// <summary>
        /// Ignores the click once boarding has started. DialogueManager is created in Main before
        /// MainForm runs.
        /// </summary>
        public static void OnUserClickedBoardingButton()
        {
            if (BoardingStarted)
            {
                return;
            }

            DialogueManager.StartBoardingSequence();
        }

        /// <summary>
        /// Clears the flags and the lock first. It then asks MainForm to refresh and closes a
        /// FloatingPanel, both through BeginInvoke so the work runs on each form's thread. silent
        /// skips the start and closure sounds, and any failure in this UI step is ignored.
        /// </summary>
        public static void ResetScenarioAndClosePanel(bool silent = false)
        {
            if (!silent)
            {
                try
                {
                    PlayScenarioSignal();
                }
                catch
                {
                }
            }

            BoardingStarted = false;
            BoardingCompleted = false;
            FlightCycleArmed = false;
            ActiveMissionType = "";
            ServiceTypeHelper.SetMissionTypeLocked(false);
            PhaseManager?.ResetToPreflight();

            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is MainForm mainForm)
                    {
                        mainForm.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                mainForm.RefreshScenarioUiState();
                            }
                            catch
                            {
                            }
                        }));
                    }

                    if (form is FloatingPanel)
                    {
                        form.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                form.Close();
                            }
                            catch
                            {
                            }
                        }));
                        // Stops after the first FloatingPanel. The close is only queued, so
                        // OpenForms is not changed while the loop walks it.
                        break;
                    }
                }
            }
            catch
            {
            }

            if (!silent)
            {
                PlayClosureTemple();
            }
        }

        /// <summary>
        /// Plays the .wav through SoundPlayer, which does not apply the app's volume setting,
        /// unlike the AudioService sounds. Any error is ignored.
        /// </summary>
        public static void PlayScenarioSignal()
        {
            try
            {
                string file = AppAssetService.GetSoundPath("str.wav");
                if (!File.Exists(file))
                {
                    return;
                }

                using SoundPlayer player = new SoundPlayer(file);
                player.Load();
                player.Play();
            }
            catch
            {
            }
        }

        public static void PlayClosureTemple()
        {
            try
            {
                string file = AppAssetService.GetSoundPath("ClosureTemple.mp3");
                if (!File.Exists(file))
                {
                    return;
                }

                // The volume percentage is scaled to 0–1 as elsewhere, and 180 is passed to
                // AudioService unchanged.
                AudioService.PlayAsync(file, SettingsManager.Settings.Volume / 100f, 180);
            }
            catch
            {
            }
        }
    }
}
