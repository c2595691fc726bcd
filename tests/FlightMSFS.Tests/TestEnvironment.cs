using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

// The program keeps its settings, licence state and flags in static members, so tests run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace MSFS2024_VIP.Tests
{
    internal static class TestEnvironment
    {
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "flightmsfs-tests-" + Guid.NewGuid().ToString("N"));

        public static string SettingsFolder => Path.Combine(ConfigHome, "MSFS2024_VIP");

        private const string LocalSettings =
            "{\"LicenseServerUrl\":\"http://localhost:1\",\"UpdateManifestUrl\":\"https://localhost:1/version.json\"}";

        /// <summary>
        /// Runs before any test touches SettingsManager, so settings, caches and logs go to a
        /// temporary folder. Nothing listens on the licence address, so the licence code takes its
        /// transport-error path; no update address is reachable either.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(SettingsFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            File.WriteAllText(Path.Combine(SettingsFolder, "settings.json"), LocalSettings);
        }

        /// <summary>
        /// Fresh settings as a new install has them, pointed at localhost, and the scenario flags
        /// and playback pause cleared.
        /// </summary>
        public static void Reset()
        {
            File.WriteAllText(Path.Combine(SettingsFolder, "settings.json"), LocalSettings);
            SettingsManager.Load();
            Program.BoardingStarted = false;
            Program.BoardingCompleted = false;
            Program.FlightCycleArmed = false;
            Program.ActiveMissionType = "";
            ServiceTypeHelper.SetMissionTypeLocked(false);
            // Ends the 5 s playback pause that a Finish Flight click leaves.
            AudioService.StopScenarioPlaybackTail(-1);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Clicks a control as the user does, through its Click handlers. The tablet click guard is
        /// cleared first, since a test clicks faster than the guard lets through.
        /// </summary>
        public static void Click(Control control)
        {
            typeof(UiClickGuard).GetField("_lastTabletClickUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// A started timer that answers every open message box with Yes (which closes an OK box too)
        /// and keeps its caption.
        /// </summary>
        public static Timer AnswerMessageBoxes(List<string> captions)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToArray())
                {
                    captions.Add(box.Text);
                    box.DialogResult = DialogResult.Yes;
                }
            };
            timer.Start();
            return timer;
        }
    }
}
