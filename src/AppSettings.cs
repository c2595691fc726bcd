/*
 * Holds user preferences and stored state, each with a default that applies until another value is
 * assigned. AudioService reads Volume, and AudioGainManager reads EnableAutoAudioGain and
 * TargetVoiceVolume; both fall back to built-in values when the settings object is null.
 */
namespace MSFS2024_VIP
{
    public class AppSettings
    {
        /// <summary>
        /// A percentage: AudioService divides it by 100 and clamps the result to 0..1, so 80 scales
        /// each clip by 0.8.
        /// </summary>
        public int Volume { get; set; } = 80;
        public int ATCVolume { get; set; } = 50;
        public bool EnableAutoAudioGain { get; set; } = true;
        public double TargetVoiceVolume { get; set; } = 0.85;
        public bool EnableRandomEvents { get; set; } = true;
        public string MissionType { get; set; } = "VIP";

        public int RemainingLicenseLaunches { get; set; } = 5;
        public string LicenseType { get; set; } = "demo";
        public string LicenseKey { get; set; } = "";
        public string LicenseOwnerEmail { get; set; } = "";
        public string LastEmailVerificationUtc { get; set; } = "";

        public string LastLicenseValidationUtc { get; set; } = "";

        public string BoundHardwareFingerprint { get; set; } = "";
        public string LicenseHardwareFingerprint { get; set; } = "";
        public string LicenseStateSignature { get; set; } = "";

        public string LicenseServerUrl { get; set; } = "https://functions.yandexcloud.net/YOUR_FUNCTION_ID";
        public string LicenseServerAnonKey { get; set; } = "";

        public string UpdateManifestUrl { get; set; } = "https://updates.example/version.json";
        public string FlightPlanFolder { get; set; } = "";
    }
}
