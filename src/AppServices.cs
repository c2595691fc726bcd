/*
 * Resolves a V-speed profile for the current aircraft from a JSON database, looks up airport
 * coordinates, finds bundled assets, writes filtered trace logs, keeps a key=value state file and
 * plays an ATC radio stream. AircraftSpeedProfileManager gets its JSON through
 * AppAssetService.GetDataPath and records each result with AppStateLogger.AppendSnapshot.
 * ATCRadioService finds its playlist through AppAssetService.GetSoundPath, reports through
 * AppLogger and reads its starting volume from SettingsManager. AppAssetService prefers loose
 * files beside the executable, falls back to embedded resources, and copies embedded sounds and
 * data into a per-user cache so they can be opened by path.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Holds one resolved aircraft profile; each speed is an int array whose first element is the
    /// callout speed and whose last element is the upper bound shown to the user.
    /// </summary>
    public sealed class AircraftSpeedProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public int[]? V1 { get; set; }
        public int[]? VR { get; set; }
        public int[]? V2 { get; set; }
        public int[]? SafeClimb { get; set; }
        public bool CalloutsEnabled { get; set; }

        /// <summary>
        /// Returns an empty string when callouts are off, so the active display line disappears
        /// even if speeds were found. V2 and SafeClimb share one slot: SafeClimb is shown only when
        /// V2 is null.
        /// </summary>
        public string DisplayLine
        {
            get
            {
                if (!CalloutsEnabled)
                {
                    return "";
                }

                var parts = new List<string>();
                if (V1 != null) parts.Add("V1 " + FormatRange(V1));
                if (VR != null) parts.Add("VR " + FormatRange(VR));
                if (V2 != null) parts.Add("V3 " + FormatRange(V2));
                else if (SafeClimb != null) parts.Add("V3 " + FormatRange(SafeClimb));
                return string.Join(" | ", parts);
            }
        }

        /// <summary>
        /// Each callout speed is the first array element as given, not the minimum, so a range
        /// stored as [150, 140] calls out at 150.
        /// </summary>
        public int? V1CalloutSpeed => GetLower(V1);
        public int? VRCalloutSpeed => GetLower(VR);
        public int? V2CalloutSpeed => GetLower(V2);
        public int? SafeClimbCalloutSpeed => GetLower(SafeClimb);

        /// <summary>
        /// Returns null for a null or empty array, so callers can treat a missing speed and an
        /// empty range alike.
        /// </summary>
        private static int? GetLower(int[]? range)
        {
            if (range == null || range.Length == 0)
            {
                return null;
            }

            return range[0];
        }

        /// <summary>
        /// Uses only the first and last elements, so [130, 140, 150] prints as "130-150" and [140,
        /// 140] collapses to "140".
        /// </summary>
        private static string FormatRange(int[]? range)
        {
            if (range == null || range.Length == 0)
            {
                return "";
            }

            if (range.Length == 1 || range[0] == range[range.Length - 1])
            {
                return range[0].ToString();
            }

            return range[0] + "-" + range[range.Length - 1];
        }
    }

    /// <summary>
    /// Picks the first matching profile from the speed database for the current aircraft and keeps
    /// it as the process-wide active profile.
    /// </summary>
    public static class AircraftSpeedProfileManager
    {
        /// <summary>
        /// Guards ActiveProfile writes and the lazy database load, both of which happen inside
        /// Resolve.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Parsed database cached for the life of the process; it stays null while no file is
        /// found, so each later resolve looks for the file again.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject? _database;

        public static AircraftSpeedProfile? ActiveProfile { get; private set; }

        public static string ActiveDisplayLine => ActiveProfile?.DisplayLine ?? "";

        /// <summary>
        /// Replaces the active profile, possibly with null when nothing matches, and records the
        /// result in the state file even on a miss so stale values are overwritten. A malformed
        /// JSON file makes the parse inside LoadDatabase throw out of this method.
        /// </summary>
        public static void ResolveForCurrentAircraft(AircraftData data)
        {
            lock (_sync)
            {
                ActiveProfile = Resolve(data.Title, data.AtcModel);
                AppStateLogger.AppendSnapshot(
                    "aircraft_speed_profile",
                    new KeyValuePair<string, string>("aircraft_title", data.Title ?? ""),
                    new KeyValuePair<string, string>("aircraft_atc_model", data.AtcModel ?? ""),
                    new KeyValuePair<string, string>("profile_id", ActiveProfile?.Id ?? ""),
                    new KeyValuePair<string, string>("profile_name", ActiveProfile?.Name ?? ""),
                    new KeyValuePair<string, string>("v_speeds", ActiveProfile?.DisplayLine ?? ""));
            }
        }

        public static void Clear()
        {
            lock (_sync)
            {
                ActiveProfile = null;
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test of each profile's match strings against
        /// the title and ATC model joined by a space; the first profile in array order with any hit
        /// wins, so more specific entries must come earlier.
        /// </summary>
        private static AircraftSpeedProfile? Resolve(string? title, string? atcModel)
        {
            var db = LoadDatabase();
            if (db == null)
            {
                return null;
            }

            // When both inputs are null or empty the joined text is a single space, which counts
            // as whitespace and ends the search with null.
            var source = ((title ?? "") + " " + (atcModel ?? "")).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            var profiles = db["profiles"] as Newtonsoft.Json.Linq.JArray;
            if (profiles == null)
            {
                return null;
            }

            foreach (var profile in profiles.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var matches = profile["match"] as Newtonsoft.Json.Linq.JArray;
                if (matches == null)
                {
                    continue;
                }

                // Blank match strings are dropped first, because an empty string is contained in
                // every source and would make that profile match any aircraft.
                var matched = matches
                    .Select(m => (m?.ToString() ?? "").ToUpperInvariant())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Any(source.Contains);
                if (matched)
                {
                    return BuildProfile(db, profile);
                }
            }

            return null;
        }

        /// <summary>
        /// Merges a profile with its category's fallback object. Speed ranges take the profile's
        /// value first and the fallback's only when the profile lacks one, but calloutsEnabled goes
        /// the other way: a fallback that sets it overrides the profile.
        /// </summary>
        private static AircraftSpeedProfile BuildProfile(Newtonsoft.Json.Linq.JObject db, Newtonsoft.Json.Linq.JObject profile)
        {
            var category = Value(profile, "category");
            Newtonsoft.Json.Linq.JObject? fallback = null;
            var fallbacks = db["categoryFallbacks"] as Newtonsoft.Json.Linq.JObject;
            if (fallbacks != null && !string.IsNullOrWhiteSpace(category))
            {
                fallback = fallbacks[category] as Newtonsoft.Json.Linq.JObject;
            }

            // Defaults to true, so callouts stay on when neither the profile nor its category says
            // otherwise.
            var calloutsEnabled = BoolValue(profile, "calloutsEnabled", true);
            if (fallback != null)
            {
                calloutsEnabled = BoolValue(fallback, "calloutsEnabled", calloutsEnabled);
            }

            return new AircraftSpeedProfile
            {
                Id = Value(profile, "id"),
                Name = Value(profile, "name"),
                Category = category,
                CalloutsEnabled = calloutsEnabled,
                V1 = Range(profile, fallback, "v1"),
                VR = Range(profile, fallback, "vr"),
                V2 = Range(profile, fallback, "v2"),
                SafeClimb = Range(profile, fallback, "safeClimb")
            };
        }

        private static Newtonsoft.Json.Linq.JObject? LoadDatabase()
        {
            // Returns the cached copy without reading the disk again, so edits to the JSON file
            // are not seen until the process restarts.
            if (_database != null)
            {
                return _database;
            }

            // GetDataPath may return null when neither a Data file nor an embedded resource
            // exists; File.Exists(null) is false, so the search moves on to the executable's
            // folder.
            var path = AppAssetService.GetDataPath(@"AircraftSpeeds.json");
            if (!File.Exists(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AircraftSpeeds.json");
            }

            if (!File.Exists(path))
            {
                return null;
            }

            _database = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            return _database;
        }

        private static string Value(Newtonsoft.Json.Linq.JObject? obj, string key)
        {
            return obj?[key]?.ToString() ?? "";
        }

        /// <summary>
        /// Falls back to the default both when the key is absent and when its text is not "true" or
        /// "false" in any letter case.
        /// </summary>
        private static bool BoolValue(Newtonsoft.Json.Linq.JObject? obj, string key, bool defaultValue)
        {
            var token = obj?[key];
            if (token == null)
            {
                return defaultValue;
            }

            return bool.TryParse(token.ToString(), out var parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// A profile value counts only if it parses to at least one integer; otherwise the category
        /// fallback supplies the range.
        /// </summary>
        private static int[]? Range(Newtonsoft.Json.Linq.JObject? profile, Newtonsoft.Json.Linq.JObject? fallback, string key)
        {
            var value = ParseRange(profile?[key]);
            if (value != null)
            {
                return value;
            }

            return ParseRange(fallback?[key]);
        }

        /// <summary>
        /// Accepts only a non-empty JSON array; a bare number or string yields null. Items whose
        /// text is not an integer are skipped, so [140, "x", 150] gives [140, 150], while ["x"] or
        /// [140.5] gives null.
        /// </summary>
        private static int[]? ParseRange(Newtonsoft.Json.Linq.JToken? token)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return null;
            }

            if (token is not Newtonsoft.Json.Linq.JArray array || array.Count == 0)
            {
                return null;
            }

            var values = new List<int>();
            foreach (var item in array)
            {
                if (int.TryParse(item.ToString(), out var value))
                {
                    values.Add(value);
                }
            }

            return values.Count > 0 ? values.ToArray() : null;
        }
    }

    /// <summary>
    /// Fixed lookup of a few airports by ICAO code.
    /// </summary>
    public static class AirportDatabase
    {
        /// <summary>
        /// The dictionary already ignores case, so the upper-casing below changes nothing for
        /// lookups; trimming is what lets " ksfo " match.
        /// </summary>
        private static readonly Dictionary<string, (double Lat, double Lon)> Airports = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
        {
            { "KSFO", (37.6188056, -122.3754167) },
            { "KLAS", (36.080056, -115.15225) },
            { "PANC", (61.17432, -149.99619) },
            { "CZST", (55.93541, -129.98279) },
            { "UUEE", (55.972599, 37.4146) },
            { "UUWW", (55.591499, 37.261501) },
            { "UUDD", (55.408798, 37.9063) },
            { "ULLI", (59.8003, 30.2625) },
        };

        /// <summary>
        /// Both outputs are zero whenever the method returns false, so callers must check the
        /// result rather than the coordinates.
        /// </summary>
        public static bool TryGetAirportCoordinates(string? icao, out double lat, out double lon)
        {
            lat = 0;
            lon = 0;

            if (string.IsNullOrWhiteSpace(icao))
            {
                return false;
            }

            if (Airports.TryGetValue(icao.Trim().ToUpperInvariant(), out var coords))
            {
                lat = coords.Lat;
                lon = coords.Lon;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Finds bundled files either as loose files under the executable's folder or as embedded
    /// resources in this assembly.
    /// </summary>
    public static class AppAssetService
    {
        private static readonly System.Reflection.Assembly Assembly = typeof(AppAssetService).Assembly;
        /// <summary>
        /// Resource names are read once at type load; the suffix search in OpenEmbeddedStream scans
        /// this array on every call.
        /// </summary>
        private static readonly string[] ResourceNames = Assembly.GetManifestResourceNames();
        /// <summary>
        /// Per-user cache under the roaming application data folder, where embedded sounds and data
        /// are written out so code that needs a file path can use them.
        /// </summary>
        private static readonly string CacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "runtime-assets");

        /// <summary>
        /// Tries the embedded PNG resource first and a PNG folder beside the executable second.
        /// Both branches return a new Bitmap copy, so the resource stream is closed and the disk
        /// file is not left locked once the method returns.
        /// </summary>
        public static Image? LoadPngImage(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            using (var stream = OpenEmbeddedStream("PNG", fileName))
            {
                if (stream != null)
                {
                    using (var source = Image.FromStream(stream))
                    {
                        return new Bitmap(source);
                    }
                }
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNG", fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            using (var source = Image.FromFile(path))
            {
                return new Bitmap(source);
            }
        }

        /// <summary>
        /// Looks in the same PNG resource folder and loose PNG folder as LoadPngImage; a file that
        /// is not valid icon data makes the Icon constructor throw.
        /// </summary>
        public static Icon? LoadIcon(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            using (var stream = OpenEmbeddedStream("PNG", fileName))
            {
                if (stream != null)
                {
                    // A clone is returned so the icon handed out is not the one disposed at the
                    // end of this block.
                    using (var source = new Icon(stream))
                    {
                        return (Icon)source.Clone();
                    }
                }
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNG", fileName);
            return File.Exists(path) ? new Icon(path) : null;
        }

        /// <summary>
        /// A loose file under Sounds wins over the embedded copy. Otherwise the resource is written
        /// once into the cache and that path is returned from then on.
        /// </summary>
        public static string? GetSoundPath(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            var physicalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", relativePath);
            if (File.Exists(physicalPath))
            {
                return physicalPath;
            }

            using (var source = OpenEmbeddedStream("Sounds", relativePath))
            {
                if (source == null)
                {
                    return null;
                }

                var cachedPath = Path.Combine(CacheRoot, "Sounds", relativePath);
                var cachedDirectory = Path.GetDirectoryName(cachedPath);
                if (!string.IsNullOrWhiteSpace(cachedDirectory))
                {
                    Directory.CreateDirectory(cachedDirectory);
                }

                // An existing cached file is reused without comparing it to the resource, so a
                // changed embedded sound is not written out again while the old cache file
                // remains.
                if (!File.Exists(cachedPath))
                {
                    using (var target = new FileStream(cachedPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        source.CopyTo(target);
                    }
                }

                return cachedPath;
            }
        }

        /// <summary>
        /// Same lookup and caching as GetSoundPath, but under the Data folder and the Data part of
        /// the cache.
        /// </summary>
        public static string? GetDataPath(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            var physicalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", relativePath);
            if (File.Exists(physicalPath))
            {
                return physicalPath;
            }

            using (var source = OpenEmbeddedStream("Data", relativePath))
            {
                if (source == null)
                {
                    return null;
                }

                var cachedPath = Path.Combine(CacheRoot, "Data", relativePath);
                var cachedDirectory = Path.GetDirectoryName(cachedPath);
                if (!string.IsNullOrWhiteSpace(cachedDirectory))
                {
                    Directory.CreateDirectory(cachedDirectory);
                }

                if (!File.Exists(cachedPath))
                {
                    using (var target = new FileStream(cachedPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        source.CopyTo(target);
                    }
                }

                return cachedPath;
            }
        }

        /// <summary>
        /// Maps a relative path to a resource name suffix: "ATC/unnt.pls" under Sounds becomes
        /// ".Sounds.ATC.unnt.pls". The first resource whose name ends with it, ignoring case, is
        /// opened, whatever namespace prefix precedes it.
        /// </summary>
        private static Stream? OpenEmbeddedStream(string rootFolder, string relativePath)
        {
            var normalized = relativePath
                .Replace('/', '.')
                .Replace('\\', '.')
                .Trim('.');
            var suffix = "." + rootFolder + "." + normalized;

            var name = ResourceNames.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : Assembly.GetManifestResourceStream(name);
        }
    }

    public static class AppLogger
    {
        /// <summary>
        /// Registers the code-page provider so Encoding.GetEncoding(1251) is available; without it
        /// the re-decoding in NormalizeMessageEncoding would throw and fall back to the raw
        /// message.
        /// </summary>
        static AppLogger()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Drops blank messages, repairs garbled Cyrillic, then keeps only messages that pass
        /// IsImportant before writing a timestamped line to Trace. A blank source is shown as
        /// "App".
        /// </summary>
        public static void Log(string source, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            message = NormalizeMessageEncoding(message);

            if (!IsImportant(source, message))
            {
                return;
            }

            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{(string.IsNullOrWhiteSpace(source) ? "App" : source)}] {message}");
        }

        /// <summary>
        /// Case-insensitive substring filter: error keywords, any message from the two listed
        /// sources, or any of the listed phrases and sound file names. Because the test uses
        /// Contains, a short fragment also matches every longer word that includes it.
        /// </summary>
        private static bool IsImportant(string source, string message)
        {
            var s = (source ?? "").ToLowerInvariant();
            var m = (message ?? "").ToLowerInvariant();

            if (m.Contains("error") || m.Contains("ошиб") || m.Contains("critical"))
            {
                return true;
            }

            if (s.Contains("vipeventmanager") || s.Contains("realsimconnect"))
            {
                return true;
            }

            if (m.Contains("start systems check") || m.Contains("systems check complete")
                || m.Contains("flight plan")
                || m.Contains("vip event") || m.Contains("сто") || m.Contains("проверка ла")
                || m.Contains("readyloading") || m.Contains("report.ogg") || m.Contains("viploading")
                || m.Contains("pasonboard") || m.Contains("workingheight") || m.Contains("decline.ogg")
                || m.Contains("echelon.ogg") || m.Contains("go fl100") || m.Contains("down fl100") || m.Contains("speedup.wav")
                || m.Contains("pasout.ogg"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Repairs text that was UTF-8 encoded but read as code page 1251: re-encoding it to 1251
        /// bytes gives back the original bytes, which are then decoded as UTF-8.
        /// </summary>
        private static string NormalizeMessageEncoding(string message)
        {
            if (string.IsNullOrEmpty(message) || !LooksLikeMojibake(message))
            {
                return message;
            }

            try
            {
                var decoded = Encoding.UTF8.GetString(Encoding.GetEncoding(1251).GetBytes(message));
                // The repaired text is kept only if it no longer looks garbled, has no U+FFFD
                // replacement characters from bad byte sequences, and contains Cyrillic; otherwise
                // the original message is logged as it came in.
                if (!LooksLikeMojibake(decoded) && decoded.IndexOf('\uFFFD') < 0 && ContainsCyrillic(decoded))
                {
                    return decoded;
                }

                return message;
            }
            catch
            {
                return message;
            }
        }

        /// <summary>
        /// Looks for two-character sequences that typically appear when UTF-8 Cyrillic is shown as
        /// 1251 text.
        /// </summary>
        private static bool LooksLikeMojibake(string value)
        {
            return value.IndexOf("Р\uFFFD", StringComparison.Ordinal) >= 0
                || value.IndexOf("Рќ", StringComparison.Ordinal) >= 0
                || value.IndexOf("Рџ", StringComparison.Ordinal) >= 0
                || value.IndexOf("Р\u00A0", StringComparison.Ordinal) >= 0
                || value.IndexOf("РЎ", StringComparison.Ordinal) >= 0
                || value.IndexOf("СЃ", StringComparison.Ordinal) >= 0
                || value.IndexOf("С‚", StringComparison.Ordinal) >= 0
                || value.IndexOf("СЂ", StringComparison.Ordinal) >= 0
                || value.IndexOf("Ð", StringComparison.Ordinal) >= 0
                || value.IndexOf("Ñ", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Checks the basic Cyrillic block, U+0400 to U+04FF.
        /// </summary>
        private static bool ContainsCyrillic(string value)
        {
            foreach (var ch in value)
            {
                if (ch >= 0x0400 && ch <= 0x04FF)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Persists app state as one key=value line per key in state.txt beside the executable; every
    /// write merges into the existing file instead of replacing it.
    /// </summary>
    public static class AppStateLogger
    {
        private static readonly object _sync = new object();
        /// <summary>
        /// The file sits in the executable's folder, so writes fail where that folder is not
        /// writable, and the empty catch blocks hide that failure.
        /// </summary>
        private static readonly string StatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.txt");

        /// <summary>
        /// Reads the file, overlays the given values, sorts by key ignoring case and rewrites the
        /// whole file with a fresh "updated" timestamp as its first line. Keys missing from the
        /// input keep their old values, and all I/O errors are swallowed.
        /// </summary>
        public static void WriteState(IDictionary<string, string> values)
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);

                    var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(StatePath))
                    {
                        foreach (var raw in File.ReadAllLines(StatePath, Encoding.UTF8))
                        {
                            // Lines without "=" or starting with it are skipped; only the first
                            // "=" splits, so a value may itself contain "=".
                            var idx = raw.IndexOf('=');
                            if (idx <= 0)
                            {
                                continue;
                            }

                            var key = raw.Substring(0, idx).Trim();
                            var value = raw.Substring(idx + 1).Trim();
                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                current[key] = value;
                            }
                        }
                    }

                    var next = new StringBuilder();
                    next.AppendLine("updated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    if (values != null)
                    {
                        foreach (var item in values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            if (string.IsNullOrWhiteSpace(item.Key))
                            {
                                continue;
                            }

                            // A null value is stored as an empty string, so the key stays in the
                            // file rather than being removed.
                            current[item.Key] = item.Value ?? "";
                        }
                    }

                    foreach (var item in current.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // The stored "updated" entry is skipped because a new one was already
                        // written at the top.
                        if (string.Equals(item.Key, "updated", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        next.AppendLine(item.Key + "=" + item.Value);
                    }

                    File.WriteAllText(StatePath, next.ToString(), Encoding.UTF8);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the file is missing or unreadable, never null, with the
        /// same line parsing as WriteState.
        /// </summary>
        public static Dictionary<string, string> ReadState()
        {
            lock (_sync)
            {
                var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (!File.Exists(StatePath))
                    {
                        return state;
                    }

                    foreach (var raw in File.ReadAllLines(StatePath, Encoding.UTF8))
                    {
                        var idx = raw.IndexOf('=');
                        if (idx <= 0)
                        {
                            continue;
                        }

                        var key = raw.Substring(0, idx).Trim();
                        var value = raw.Substring(idx + 1).Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            state[key] = value;
                        }
                    }
                }
                catch
                {
                }

                return state;
            }
        }

        public static void WriteSingle(string key, string value)
        {
            WriteState(new Dictionary<string, string>
            {
                [key] = value
            });
        }

        /// <summary>
        /// Writes the items plus a "section" key holding the title. Every snapshot shares one flat
        /// key space, so "section" keeps only the latest title and same-named keys from different
        /// snapshots overwrite each other.
        /// </summary>
        public static void AppendSnapshot(string title, params KeyValuePair<string, string>[] items)
        {
            var values = new Dictionary<string, string>
            {
                ["section"] = title ?? ""
            };

            if (items != null)
            {
                foreach (var item in items)
                {
                    values[item.Key] = item.Value;
                }
            }

            WriteState(values);
        }

        /// <summary>
        /// Both the lock and the nested ReadState and WriteState calls take the same monitor, which
        /// is reentrant, so they run on the same thread without deadlock.
        /// </summary>
        public static void RemoveStateKeys(params string[] keys)
        {
            lock (_sync)
            {
                try
                {
                    if (!File.Exists(StatePath))
                    {
                        return;
                    }

                    var current = ReadState();
                    if (keys != null)
                    {
                        foreach (var key in keys)
                        {
                            if (string.IsNullOrWhiteSpace(key))
                            {
                                continue;
                            }

                            current.Remove(key);
                        }
                    }

                    // The file is emptied before WriteState runs because WriteState merges with
                    // what is on disk; without this the removed keys would be read back and
                    // written again.
                    File.WriteAllText(StatePath, "", Encoding.UTF8);
                    WriteState(current);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Plays an internet radio stream found in an embedded PLS playlist. Start and Stop return at
    /// once and do the slow network and device work on background threads.
    /// </summary>
    public static class ATCRadioService
    {
        private static readonly object Sync = new object();
        private static IWavePlayer? _output;
        private static MediaFoundationReader? _reader;
        private static VolumeSampleProvider? _volumeProvider;
        /// <summary>
        /// Set true by Start before the worker thread exists, so a second Start during connection
        /// returns early; cleared by Stop, which the worker checks before it begins playing.
        /// </summary>
        private static bool _isPlaying;

        public static bool IsPlaying
        {
            get
            {
                lock (Sync)
                {
                    return _isPlaying;
                }
            }
        }

        /// <summary>
        /// Reads IsPlaying and then calls Start or Stop in separate lock scopes, so it acts on the
        /// flag as it was at the moment of the check.
        /// </summary>
        public static void Toggle()
        {
            if (IsPlaying)
            {
                Stop();
            }
            else
            {
                Start();
            }
        }

        /// <summary>
        /// Only the flag is set under the lock; opening the stream happens in StartInternal on a
        /// background thread so the caller is not blocked.
        /// </summary>
        public static void Start()
        {
            lock (Sync)
            {
                if (_isPlaying)
                {
                    return;
                }

                _isPlaying = true;
            }

            var thread = new System.Threading.Thread(StartInternal)
            {
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Mutes at once and detaches the objects under the lock, so a later Start can store new
        /// ones while the old ones are still being shut down.
        /// </summary>
        public static void Stop()
        {
            IWavePlayer? output;
            MediaFoundationReader? reader;

            lock (Sync)
            {
                _isPlaying = false;
                if (_volumeProvider != null)
                {
                    _volumeProvider.Volume = 0f;
                }

                output = _output;
                reader = _reader;
                _output = null;
                _reader = null;
                _volumeProvider = null;
            }

            // Stops and disposes the old objects on a background thread after a short wait, each
            // step in its own try so one failure does not skip the rest. Null objects, as when
            // Stop runs before playback began, are passed over.
            var thread = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(150);
                try
                {
                    output?.Stop();
                }
                catch
                {
                }

                try
                {
                    output?.Dispose();
                }
                catch
                {
                }

                try
                {
                    reader?.Dispose();
                }
                catch
                {
                }

                AppLogger.Log("ATCRadioService", "ATC radio stopped");
            })
            {
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Maps 0–100 to 0.0–1.0 and clamps, so 50 gives 0.5, 150 gives 1.0 and -10 gives 0. With
        /// nothing playing the value is ignored; the next start reads the volume from settings
        /// instead.
        /// </summary>
        public static void SetVolume(int value)
        {
            float scaled = Math.Max(0f, Math.Min(1f, value / 100f));
            lock (Sync)
            {
                if (_volumeProvider != null)
                {
                    _volumeProvider.Volume = scaled;
                }
            }
        }

        /// <summary>
        /// Resolves the stream address, opens it, and starts playback only if the flag is still
        /// set. Any failure is logged and Stop is called, which clears the flag so a later Start
        /// can try again.
        /// </summary>
        private static void StartInternal()
        {
            try
            {
                // GetSoundPath may extract the playlist from the embedded resources into the cache
                // before it is read here.
                var plsPath = AppAssetService.GetSoundPath(Path.Combine("ATC", "unnt.pls"));
                var streamUrl = ResolvePlsStreamUrl(plsPath);
                if (string.IsNullOrWhiteSpace(streamUrl))
                {
                    throw new InvalidOperationException("ATC stream URL not found in unnt.pls");
                }

                var reader = new MediaFoundationReader(streamUrl);
                var output = new DirectSoundOut();
                var volumeProvider = new VolumeSampleProvider(reader.ToSampleProvider())
                {
                    Volume = Math.Max(0f, Math.Min(1f, SettingsManager.Settings.ATCVolume / 100f))
                };

                // The stream and output are built outside the lock because opening a network
                // stream can be slow. Stop and a new Start may run meanwhile, so _isPlaying is
                // checked again here. If it was cleared, or another Start's worker already stored
                // its stream, the new objects are disposed rather than played.
                lock (Sync)
                {
                    if (!_isPlaying || _reader != null)
                    {
                        reader.Dispose();
                        output.Dispose();
                        return;
                    }

                    _reader = reader;
                    _output = output;
                    _volumeProvider = volumeProvider;
                    _output.Init(_volumeProvider);
                    _output.Play();
                }

                AppLogger.Log("ATCRadioService", "ATC radio started | url=" + streamUrl);
            }
            catch (Exception ex)
            {
                AppLogger.Log("ATCRadioService", "ATC radio start error: " + ex.Message);
                Stop();
            }
        }

        private static string ResolvePlsStreamUrl(string? plsPath)
        {
            if (string.IsNullOrWhiteSpace(plsPath) || !File.Exists(plsPath))
            {
                return "";
            }

            foreach (var rawLine in File.ReadAllLines(plsPath))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith("File", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var equalIndex = line.IndexOf('=');
                // Lines with no "=" or with nothing after it are skipped, so the Substring below
                // never starts past the end of the line.
                if (equalIndex < 0 || equalIndex >= line.Length - 1)
                {
                    continue;
                }

                var url = line.Substring(equalIndex + 1).Trim();
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return url;
                }
            }

            return "";
        }
    }
}
