using System;
using System.IO;
using System.Runtime.CompilerServices;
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
        /// cleared.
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
        }
    }
}
