using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MSFS2024_VIP.Tests
{
    public class LicenseAndUpdateTests
    {
        private static string DiagnosticsLog => Path.Combine(TestEnvironment.SettingsFolder, "license-diagnostics.log");

        public LicenseAndUpdateTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public void ActivationIsRefusedByTheServerAndStoresNothing()
        {
            Assert.False(LicenseManager.TryActivate("HACK-2026-TRY-NOT", "owner@example.com"));
            Assert.StartsWith("Даже не пытайся", LicenseManager.LastActivationError);
            Assert.False(LicenseManager.TryActivate("ABCD-1234", ""));
            Assert.Equal("Введите email, указанный при покупке.", LicenseManager.LastActivationError);

            using (StandIn server = StandIn.LicenseServer())
            {
                SettingsManager.Settings.LicenseServerUrl = "http://localhost:" + server.Port;
                Assert.False(LicenseManager.TryActivate("ABCD – 1234", "Owner@Example.com"));
            }

            Assert.Equal("Сервер лицензий отклонил запрос (activate_license).", LicenseManager.LastActivationError);
            Assert.Equal("", SettingsManager.Settings.LicenseKey);
            Assert.Equal("Демо", LicenseManager.GetLicensePlanName());
            SettingsManager.Load();
            Assert.Equal("", SettingsManager.Settings.LicenseKey);
            Assert.Equal("", SettingsManager.Settings.LicenseOwnerEmail);
        }

        [Fact]
        public void RebindCodeWithoutDigitsAndEmailCheckWithoutAStoredKeyAreRefused()
        {
            // "code" holds no digits and must be refused. With no stored key, email verification
            // asks for the key.
            Assert.False(LicenseManager.TryConfirmRebind("ABCD-1234", "owner@example.com", "code", out string message));
            Assert.Equal("Введите код из письма.", message);
            Assert.False(LicenseManager.TryRequestEmailVerification(out message));
            Assert.Equal("Введите ключ лицензии.", message);
        }

        [Fact]
        public void LicenceDialogShowsWhatActivationAnswers()
        {
            using (var form = new LicenseForm())
            using (StandIn server = StandIn.LicenseServer())
            {
                SettingsManager.Settings.LicenseServerUrl = "http://localhost:" + server.Port;
                Button activate = form.Controls.OfType<Button>().Single(b => b.Text == "Активировать");
                Label message = TestEnvironment.Field<Label>(form, "lblMessage");

                TestEnvironment.Click(activate);
                // With empty fields, the dialog asks for the key.
                Assert.Equal("Введите ключ лицензии.", message.Text);

                TestEnvironment.Field<TextBox>(form, "txtKey").Text = "ABCD-1234";
                TestEnvironment.Field<TextBox>(form, "txtEmail").Text = "owner@example.com";
                TestEnvironment.Click(activate);
                Assert.Equal("Сервер лицензий отклонил запрос (activate_license).", message.Text);
            }
        }

        [Fact]
        public void UpdateCheckOffersTheNewerVersionAndRejectsAWrongHash()
        {
            string www = Path.Combine(TestEnvironment.ConfigHome, "www-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(www);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(www, "update.zip"), ZipArchiveMode.Create))
                zip.CreateEntry("FlightMSFS.exe");

            var captions = new List<string>();
            using (StandIn server = StandIn.UpdateServer(www))
            using (var owner = new Form())
            using (TestEnvironment.AnswerMessageBoxes(captions))
            {
                File.WriteAllText(Path.Combine(www, "version.json"),
                    "\uFEFF{\"version\":\"9.9.9\",\"downloadUrl\":\"https://localhost:" + server.Port + "/update.zip\",\"sha256\":\"" + new string('0', 64) + "\"}");
                SettingsManager.Settings.UpdateManifestUrl = "https://localhost:" + server.Port + "/version.json";
                // Forces the window handle to exist before the check uses owner.
                _ = owner.Handle;

                UpdateService.TryCheckForUpdates(owner);
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // The check runs in the background, so messages are pumped until the failure is
                // logged or 30 s pass.
                while (!Log().Contains("update install failed") && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }

            Assert.Contains("update available | current=1.0.0 | remote=9.9.9", Log());
            Assert.Contains("update install failed | InvalidDataException | Downloaded update hash does not match the manifest.", Log());
            // Distinct is used because a caption may appear more than once.
            Assert.Equal(new[] { "Обновление доступно", "Обновление не установлено" }, captions.Distinct().ToArray());
        }

        private static string Log() => File.Exists(DiagnosticsLog) ? File.ReadAllText(DiagnosticsLog) : "";

        [Fact]
        public void UpdaterRunCopiesTheFilesWritesItsResultAndRestarts()
        {
            string root = Path.Combine(TestEnvironment.ConfigHome, "updater-" + Guid.NewGuid().ToString("N"));
            string app = Path.Combine(root, "app");
            string payload = Path.Combine(root, "payload");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(Path.Combine(payload, "Data"));
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The built program and its libraries are copied so the updater runs from a throwaway
            // folder.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "FlightMSFS.exe") }))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(app, "keep.txt"), "old");
            File.WriteAllText(Path.Combine(payload, "Data", "new.json"), "{}");
            File.WriteAllText(Path.Combine(payload, "keep.txt"), "new");

            string restart = Path.Combine(root, "restart.sh");
            File.WriteAllText(restart, "#!/bin/sh\necho restarted > \"" + Path.Combine(root, "restarted.txt") + "\"\n");
            Process.Start("chmod", "+x \"" + restart + "\"").WaitForExit();
            // The plan lists the payload folder, the app folder, the restart script, the version
            // and "0". Its presence beside the program is what makes this run act as the updater.
            File.WriteAllLines(Path.Combine(app, "update-plan.txt"), new[] { payload, app, restart, "1.2.3", "0" });

            // This runs the copy under mono; chmod and the sh script also tie the test to a
            // Unix-like host.
            using (Process updater = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(app, "FlightMSFS.exe") + "\"") { UseShellExecute = false, WorkingDirectory = app }))
                Assert.True(updater.WaitForExit(60000));

            // After the run, the plan is gone, payload files have replaced existing ones, and the
            // result file holds the installed version.
            Assert.False(File.Exists(Path.Combine(app, "update-plan.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "keep.txt")));
            Assert.True(File.Exists(Path.Combine(app, "Data", "new.json")));
            Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(app, "update-result.txt")));
            // The restart script runs as its own process, so the test waits up to 10 s for its
            // mark.
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(root, "restarted.txt")), 10000);
            Assert.True(File.Exists(Path.Combine(root, "restarted.txt")));
        }
    }
}
