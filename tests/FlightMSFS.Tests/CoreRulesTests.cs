using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MSFS2024_VIP.Tests
{
    public class CoreRulesTests
    {
        public CoreRulesTests()
        {
            // xUnit makes a new instance for each test, and the settings and state used here are
            // static, so each test starts from a reset.
            TestEnvironment.Reset();
        }

        private static string SettingsPath => Path.Combine(TestEnvironment.SettingsFolder, "settings.json");

        [Fact]
        public void SettingsLoadMigratesOnlyTheLegacyAddressesAndKeepsCustomOnes()
        {
            // Both addresses in this file are legacy ones. Load is expected to replace them with
            // the defaults, keep Volume 40, and write the change back to the file.
            File.WriteAllText(SettingsPath,
                "{\"Volume\":40,\"LicenseServerUrl\":\"https://license.example/functions/v1/license-check\",\"UpdateManifestUrl\":\"https://updates.example/app/version.json\"}");
            SettingsManager.Load();

            var defaults = new AppSettings();
            Assert.Equal(40, SettingsManager.Settings.Volume);
            Assert.Equal(defaults.LicenseServerUrl, SettingsManager.Settings.LicenseServerUrl);
            Assert.Equal(defaults.UpdateManifestUrl, SettingsManager.Settings.UpdateManifestUrl);
            // The migration is written back to the file.
            Assert.Equal(defaults.UpdateManifestUrl, (string)JObject.Parse(File.ReadAllText(SettingsPath))["UpdateManifestUrl"]);

            // A custom license address is kept, while an empty manifest address falls back to the
            // default.
            File.WriteAllText(SettingsPath, "{\"LicenseServerUrl\":\"http://localhost:1/\",\"UpdateManifestUrl\":\"\"}");
            SettingsManager.Load();
            Assert.Equal("http://localhost:1/", SettingsManager.Settings.LicenseServerUrl);
            Assert.Equal(defaults.UpdateManifestUrl, SettingsManager.Settings.UpdateManifestUrl);

            // Malformed JSON must not throw; the settings come back with Volume 80.
            File.WriteAllText(SettingsPath, "{ not json");
            SettingsManager.Load();
            Assert.Equal(80, SettingsManager.Settings.Volume);
        }

        [Theory]
        [InlineData("", ServiceTypeHelper.VipDisplayName)]
        [InlineData("VIP груз", ServiceTypeHelper.VipDisplayName)]
        [InlineData("Regular", ServiceTypeHelper.PassengerDisplayName)]
        [InlineData("FreeFlight", ServiceTypeHelper.FreeFlightDisplayName)]
        [InlineData("груз", ServiceTypeHelper.CargoDisplayName)]
        [InlineData("Медицинский рейс", ServiceTypeHelper.MedicalDisplayName)]
        [InlineData("  Charter  ", "Charter")]
        public void MissionTypesNormalizeToTheirCanonicalNames(string raw, string expected)
        {
            Assert.Equal(expected, ServiceTypeHelper.NormalizeMissionType(raw));
        }

        [Fact]
        public void ActiveMissionTypeWinsOverTheSettings()
        {
            // The Is...Active checks follow Program.ActiveMissionType, while IsVipCurrent still
            // follows the saved MissionType.
            SettingsManager.Settings.MissionType = "VIP";
            Program.ActiveMissionType = ServiceTypeHelper.MedicalDisplayName;
            Assert.True(ServiceTypeHelper.IsMedicalActive());
            Assert.False(ServiceTypeHelper.IsVipActive());
            Assert.True(ServiceTypeHelper.IsVipCurrent());
        }

        [Fact]
        public void LicencePlanDecidesMissionsAndPlanName()
        {
            // Right after the reset, no license type is set and the plan is the demo: only VIP and
            // FreeFlight are allowed, and unknown names are refused.
            Assert.Equal("Демо", LicenseManager.GetLicensePlanName());
            Assert.True(LicenseManager.IsMissionAllowed("VIP"));
            Assert.True(LicenseManager.IsMissionAllowed("FreeFlight"));
            Assert.False(LicenseManager.IsMissionAllowed("Regular"));
            Assert.False(LicenseManager.IsMissionAllowed("Медицинский рейс"));
            Assert.False(LicenseManager.IsMissionAllowed("unknown"));

            SettingsManager.Settings.LicenseType = "reis_premium";
            Assert.Equal("Рейс Плюс Premium", LicenseManager.GetLicensePlanName());
            Assert.True(LicenseManager.IsMissionAllowed("Перевозка грузов"));
            Assert.True(LicenseManager.IsUnlimitedLicense());

            SettingsManager.Settings.LicenseType = "plus";
            Assert.Equal("Рейс Плюс", LicenseManager.GetLicensePlanName());
            Assert.False(LicenseManager.IsMissionAllowed("Regular"));

            // "limited" with a key is the basic plan and not unlimited.
            SettingsManager.Settings.LicenseType = "limited";
            SettingsManager.Settings.LicenseKey = "ABCD-1234";
            Assert.Equal("Базовая", LicenseManager.GetLicensePlanName());
            Assert.False(LicenseManager.IsUnlimitedLicense());
        }

        [Fact]
        public void StateFileMergesKeysIgnoringCaseAndRemovesOnlyNamedOnes()
        {
            // All keys are cleared first so nothing from earlier runs remains. The second write
            // only merges, and "ALPHA" replaces "alpha" because keys ignore case.
            AppStateLogger.RemoveStateKeys(new List<string>(AppStateLogger.ReadState().Keys).ToArray());
            AppStateLogger.WriteState(new Dictionary<string, string> { ["alpha"] = "1", ["beta"] = "2" });
            AppStateLogger.WriteState(new Dictionary<string, string> { ["ALPHA"] = "3" });

            var state = AppStateLogger.ReadState();
            Assert.Equal("3", state["alpha"]);
            Assert.Equal("2", state["beta"]);
            Assert.True(state.ContainsKey("updated"));

            AppStateLogger.RemoveStateKeys("alpha");
            state = AppStateLogger.ReadState();
            Assert.False(state.ContainsKey("alpha"));
            Assert.Equal("2", state["beta"]);
        }

        [Fact]
        public void AssetsResolveFromTheFoldersBesideTheProgram()
        {
            using (var image = AppAssetService.LoadPngImage("Titl1.png"))
                Assert.NotNull(image);

            // A missing file gives null instead of throwing.
            Assert.Null(AppAssetService.LoadPngImage("missing.png"));
            Assert.NotNull(AppAssetService.LoadIcon("app.ico"));
            Assert.True(File.Exists(AppAssetService.GetSoundPath(Path.Combine("ATC", "unnt.pls"))));
            Assert.Null(AppAssetService.GetSoundPath("missing.wav"));
            Assert.True(File.Exists(AppAssetService.GetDataPath("AircraftSpeeds.json")));
        }

        [Fact]
        public void GainScanGivesTheQuieterSoundTheHigherGainAndCachesIt()
        {
            string folder = Path.Combine(TestEnvironment.SettingsFolder, "runtime-assets", "Sounds");
            Directory.CreateDirectory(folder);
            // These are two one-second tones. The quieter one (0.15 against 0.25) must get at
            // least 0.1 more gain, and both gains must stay within 0.60 to 1.80.
            string loud = WriteTone(Path.Combine(folder, "loud.wav"), 0.25f);
            string quiet = WriteTone(Path.Combine(folder, "quiet.wav"), 0.15f);

            AudioGainManager.ScanSoundsFolder();

            JObject cache = JObject.Parse(File.ReadAllText(Path.Combine(TestEnvironment.SettingsFolder, "audio_gain_cache.json")));
            // Cache keys are full paths in lower case.
            double loudGain = (double)cache[Path.GetFullPath(loud).ToLowerInvariant()]["Gain"];
            double quietGain = (double)cache[Path.GetFullPath(quiet).ToLowerInvariant()]["Gain"];
            Assert.InRange(loudGain, 0.60, 1.80);
            Assert.InRange(quietGain, loudGain + 0.1, 1.80);
        }

        private static string WriteTone(string path, float amplitude)
        {
            // 8000 samples at 8000 Hz make one second of a 440 Hz sine.
            var samples = new float[8000];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 8000);
            using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
                writer.WriteSamples(samples, 0, samples.Length);
            return path;
        }
    }
}
