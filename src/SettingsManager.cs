/*
 * Holds one process-wide AppSettings instance, saved as indented JSON under the user's
 * application-data folder. The static constructor loads it on first use of the class, so Settings
 * is filled before any caller reads it. Load falls back to a fresh default object when the file is
 * missing, unreadable or deserializes to null. It then fills blank or outdated server fields from
 * a default instance, and writes the file back when no file existed or a default was applied. Save
 * recreates the folder and overwrites the whole file each time.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MSFS2024_VIP
{
    public static class SettingsManager
    {
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "settings.json");

        /// <summary>
        /// Load replaces the whole object, so a reference cached before a later Load keeps pointing
        /// to the old instance.
        /// </summary>
        public static AppSettings Settings { get; private set; } = new AppSettings();

        static SettingsManager()
        {
            Load();
        }

        public static void Load()
        {
            var needSave = false;

            if (File.Exists(ConfigPath))
            {
                try
                {
                    // A file holding only null deserializes to null, and the coalesce turns it
                    // into defaults.
                    Settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(ConfigPath))
                              ?? new AppSettings();
                }
                catch
                {
                    // needSave is not set on this path, so the unreadable file is rewritten only
                    // if ApplyMissingDefaults reports a change or a later Save runs.
                    Settings = new AppSettings();
                }
            }
            else
            {
                Settings = new AppSettings();
                needSave = true;
            }

            if (ApplyMissingDefaults())
                needSave = true;

            if (needSave)
                Save();
        }

        public static void Save()
        {
            // Creates the settings folder if needed, so the first Save on a new profile can write
            // the file.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            var json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
            File.WriteAllText(ConfigPath, json);
        }

        /// <summary>
        /// Compares against a fresh AppSettings to get the built-in defaults. Blank fields are
        /// filled, and the two URLs are also replaced when their migration checks match. The
        /// returned flag tells Load whether to save.
        /// </summary>
        private static bool ApplyMissingDefaults()
        {
            var changed = false;
            var defaults = new AppSettings();

            if (string.IsNullOrWhiteSpace(Settings.LicenseServerUrl))
            {
                Settings.LicenseServerUrl = defaults.LicenseServerUrl;
                changed = true;
            }
            else if (ShouldMigrateLicenseServerUrl(Settings.LicenseServerUrl, defaults.LicenseServerUrl))
            {
                Settings.LicenseServerUrl = defaults.LicenseServerUrl;
                changed = true;
            }

            // This field has no migration check, so a non-blank stored value is always kept.
            if (string.IsNullOrWhiteSpace(Settings.LicenseServerAnonKey))
            {
                Settings.LicenseServerAnonKey = defaults.LicenseServerAnonKey;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(Settings.UpdateManifestUrl))
            {
                Settings.UpdateManifestUrl = defaults.UpdateManifestUrl;
                changed = true;
            }
            else if (ShouldMigrateUpdateManifestUrl(Settings.UpdateManifestUrl, defaults.UpdateManifestUrl))
            {
                Settings.UpdateManifestUrl = defaults.UpdateManifestUrl;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Returns true only when the trimmed value equals one fixed older address, ignoring case;
        /// every other custom value is kept.
        /// </summary>
        private static bool ShouldMigrateUpdateManifestUrl(string currentUrl, string defaultUrl)
        {
            if (string.IsNullOrWhiteSpace(currentUrl) || string.IsNullOrWhiteSpace(defaultUrl))
                return false;

            var normalizedCurrent = currentUrl.Trim();
            var normalizedDefault = defaultUrl.Trim();

            if (string.Equals(normalizedCurrent, normalizedDefault, StringComparison.OrdinalIgnoreCase))
                return false;

            return string.Equals(normalizedCurrent, "https://updates.example/app/version.json", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldMigrateLicenseServerUrl(string currentUrl, string defaultUrl)
        {
            if (string.IsNullOrWhiteSpace(currentUrl) || string.IsNullOrWhiteSpace(defaultUrl))
                return false;

            // Trailing slashes are dropped, so a value that differs from the default only by a
            // final slash is treated as equal and not migrated.
            var normalizedCurrent = currentUrl.Trim().TrimEnd('/');
            var normalizedDefault = defaultUrl.Trim().TrimEnd('/');
            if (string.Equals(normalizedCurrent, normalizedDefault, StringComparison.OrdinalIgnoreCase))
                return false;

            // Migrate only plugin-owned old endpoints; keep custom/self-hosted values untouched.
            if (normalizedCurrent.IndexOf("functions.yandexcloud.net/", StringComparison.OrdinalIgnoreCase) >= 0 &&
                normalizedCurrent.IndexOf("/functions/v1/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Besides the host and path pattern above, migrates the exact older base address or
            // any path under its functions prefix.
            return string.Equals(normalizedCurrent, "https://license.example", StringComparison.OrdinalIgnoreCase)
                || normalizedCurrent.StartsWith("https://license.example/functions/v1/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
