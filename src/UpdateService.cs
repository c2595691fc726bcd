using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Checks a JSON manifest once per run, asks the user to confirm, then downloads, verifies and
    /// extracts the archive and hands file replacement to a PowerShell script that runs after this
    /// process exits.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>
        /// Set once and never cleared, so at most one update check runs per process lifetime.
        /// </summary>
        private static bool _checkStarted;
        private static bool _updateStarted;
        /// <summary>
        /// Used only for the small manifest request. The archive download uses its own client with
        /// a 10-minute timeout, because 6 seconds would cut off a large download.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        public static void TryCheckForUpdates(Form owner)
        {
            if (_checkStarted || owner == null || owner.IsDisposed)
                return;

            _checkStarted = true;
            LicenseDiagnostics.Write("update check scheduled | current=" + GetCurrentVersionString());

            // Fire-and-forget: intentionally not awaited.
            _ = CheckForUpdatesInternalAsync(owner);
        }

        public static string GetCurrentVersionString()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            if (v == null)
                return "1.0.0";

            return v.Build > 0
                ? $"{v.Major}.{v.Minor}.{v.Build}"
                : $"{v.Major}.{v.Minor}.0";
        }

        /// <summary>
        /// Runs unawaited, so every failure must end in the catch below and never escape. After
        /// ConfigureAwait(false) this may run off the UI thread, so all form work goes through
        /// BeginInvoke.
        /// </summary>
        private static async Task CheckForUpdatesInternalAsync(Form owner)
        {
            string manifestUrl = SettingsManager.Settings.UpdateManifestUrl?.Trim();

            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                LicenseDiagnostics.Write("update check skipped | manifest url empty");
                return;
            }

            try
            {
                if (!IsHttpsUrl(manifestUrl))
                {
                    LicenseDiagnostics.Write("update check skipped | manifest url is not https | url=" + manifestUrl);
                    return;
                }

                string json = await HttpClient.GetStringAsync(manifestUrl).ConfigureAwait(false);
                // A leading BOM or zero-width space before '{' would make deserialization fail.
                json = TrimJsonPrefix(json);
                UpdateManifest manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);

                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    LicenseDiagnostics.Write("update check skipped | manifest version empty");
                    return;
                }

                if (!Version.TryParse(GetCurrentVersionString(), out Version currentVersion))
                {
                    LicenseDiagnostics.Write("update check skipped | current version parse failed | current=" + GetCurrentVersionString());
                    return;
                }

                if (!Version.TryParse(manifest.Version, out Version remoteVersion))
                {
                    LicenseDiagnostics.Write("update check skipped | remote version parse failed | remote=" + manifest.Version);
                    return;
                }

                // Version.Parse keeps missing parts as -1, so a remote "1.2" compares lower than
                // the current "1.2.0" and is not offered.
                if (remoteVersion <= currentVersion || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                {
                    LicenseDiagnostics.Write("update check complete | no update | current=" + currentVersion + " | remote=" + remoteVersion);
                    return;
                }

                if (!IsHttpsUrl(manifest.DownloadUrl))
                {
                    LicenseDiagnostics.Write("update check skipped | download url is not https | url=" + manifest.DownloadUrl);
                    return;
                }

                // The form may have closed during the network wait, and BeginInvoke on a disposed
                // form throws.
                if (owner.IsDisposed)
                    return;

                LicenseDiagnostics.Write("update available | current=" + currentVersion + " | remote=" + remoteVersion + " | url=" + manifest.DownloadUrl);

                owner.BeginInvoke(new Action(() =>
                {
                    // Checked again because the form can close between posting this delegate and
                    // running it.
                    if (owner.IsDisposed)
                        return;

                    string message =
                        "Доступна новая версия программы." + Environment.NewLine + Environment.NewLine +
                        "Текущая версия: " + GetCurrentVersionString() + Environment.NewLine +
                        "Новая версия: " + manifest.Version;

                    if (!string.IsNullOrWhiteSpace(manifest.Notes))
                        message += Environment.NewLine + Environment.NewLine + manifest.Notes;

                    message +=
                        Environment.NewLine + Environment.NewLine +
                        "Скачать и установить обновление сейчас?" + Environment.NewLine +
                        "Программа аккуратно закроется и откроется снова автоматически.";

                    DialogResult result = MessageBox.Show(
                        owner,
                        message,
                        "Обновление доступно",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // Started from the UI thread. Its awaits use ConfigureAwait(true), so the
                    // progress form is only touched on that thread.
                    if (result == DialogResult.Yes)
                        _ = DownloadAndInstallUpdateAsync(owner, manifest);
                }));
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Write("update check failed | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private sealed class UpdateManifest
        {
            [JsonProperty("version")]
            public string Version { get; set; } = "";

            [JsonProperty("downloadUrl")]
            public string DownloadUrl { get; set; } = "";

            [JsonProperty("sha256")]
            public string Sha256 { get; set; } = "";

            [JsonProperty("sha256Hash")]
            public string Sha256Hash { get; set; } = "";

            [JsonProperty("notes")]
            public string Notes { get; set; } = "";
        }

        private static async Task DownloadAndInstallUpdateAsync(Form owner, UpdateManifest manifest)
        {
            // Prevents a second install from running while one is in progress.
            if (_updateStarted || owner == null || owner.IsDisposed)
                return;
            _updateStarted = true;

            UpdateProgressForm progress = null;
            try
            {
                progress = new UpdateProgressForm();
                progress.Show(owner);
                progress.UpdateStatus("Скачиваем новую версию...");

                LicenseDiagnostics.Write("update install start | remote=" + manifest.Version + " | url=" + manifest.DownloadUrl);

                // A fresh timestamped folder per attempt. ExtractToDirectory throws if target
                // files already exist, so reusing a folder would break a retry.
                string tempRoot = Path.Combine(Path.GetTempPath(), "MSFS2024_VIP_Update",
                    manifest.Version + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(tempRoot);

                string zipPath = Path.Combine(tempRoot, "update.zip");
                string extractDir = Path.Combine(tempRoot, "payload");

                EnsureHttpsUrl(manifest.DownloadUrl, "downloadUrl");
                await DownloadFileAsync(manifest.DownloadUrl, zipPath).ConfigureAwait(true);
                // The hash is checked before the archive is opened. A mismatch throws into the
                // catch, so nothing is extracted.
                VerifyDownloadedUpdate(zipPath, manifest);
                LicenseDiagnostics.Write("update download verified | remote=" + manifest.Version);

                progress.UpdateStatus("Распаковываем файлы обновления...");
                // Every entry path is checked before any file is written. An entry such as "../x"
                // aborts the whole install.
                ValidateZipArchive(zipPath, extractDir);
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                // Handles archives that wrap their files in a top-level folder.
                string payloadDir = ResolveUpdatePayloadRoot(extractDir);
                string newExe = Path.Combine(payloadDir, "FlightMSFS.exe");

                if (!File.Exists(newExe))
                    throw new FileNotFoundException("В архиве обновления не найден файл FlightMSFS.exe.");

                progress.UpdateStatus("Готовим безопасную замену файлов...");

                string scriptPath = Path.Combine(tempRoot, "apply-update.ps1");
                // The script gets this process id so it can wait until the app has exited and its
                // files are no longer locked.
                WriteUpdateScript(
                    scriptPath,
                    payloadDir,
                    Application.StartupPath,
                    Path.Combine(Application.StartupPath, "FlightMSFS.exe"),
                    manifest.Version,
                    Process.GetCurrentProcess().Id);

                progress.UpdateStatus("Завершаем обновление и перезапускаем программу...");

                // Double quotes in the path are doubled so the -File argument stays a single
                // token.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments =
                        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                        scriptPath.Replace("\"", "\"\"") + "\"",
                    WorkingDirectory = tempRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                Process.Start(psi);
                LicenseDiagnostics.Write("update apply script started | remote=" + manifest.Version);

                await Task.Delay(500).ConfigureAwait(true);
                progress.Close();
                progress.Dispose();
                progress = null;
                // The script polls for this process to exit. Closing the owner is what lets the
                // copy begin.
                owner.BeginInvoke(new Action(owner.Close));
            }
            catch (Exception ex)
            {
                if (progress != null)
                {
                    progress.Close();
                    progress.Dispose();
                }

                MessageBox.Show(
                    owner,
                    "Не удалось установить обновление автоматически." + Environment.NewLine + Environment.NewLine +
                    ex.Message + Environment.NewLine + Environment.NewLine +
                    "При необходимости можно скачать архив вручную с сайта.",
                    "Обновление не установлено",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                LicenseDiagnostics.Write("update install failed | " + ex.GetType().Name + " | " + ex.Message);

                // Fallback: opens the download URL with the shell so the user can fetch the
                // archive by hand.
                OpenUrl(manifest.DownloadUrl);
            }
            finally
            {
                // Cleared on both success and failure, so another install can start if the form is
                // still open.
                _updateStarted = false;
            }
        }

        /// <summary>
        /// ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        /// archive in memory. FileMode.Create overwrites any earlier partial file.
        /// </summary>
        private static async Task DownloadFileAsync(string url, string destinationPath)
        {
            using (HttpClient downloadClient = new HttpClient())
            {
                downloadClient.Timeout = TimeSpan.FromMinutes(10);
                using (HttpResponseMessage response = await downloadClient
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        await source.CopyToAsync(destination).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The generated script waits up to 80 × 500 ms = 40 s for the process to exit, then
        /// proceeds to the copy anyway. It writes update-result.txt only when the copy succeeds and
        /// restarts the exe after that. On any error it writes update-error.txt instead.
        /// </summary>
        private static void WriteUpdateScript(string scriptPath, string payloadDir, string appDir, string restartExePath, string version, int processId)
        {
            string resultPath = Path.Combine(appDir, "update-result.txt");
            string errorPath = Path.Combine(appDir, "update-error.txt");

            StringBuilder sb = new StringBuilder();
            // Makes every cmdlet error terminating, so the catch block sees it.
            sb.AppendLine("$ErrorActionPreference = 'Stop'");
            sb.AppendLine("$pidToWait = " + processId);
            sb.AppendLine("$sourceDir = '" + EscapePowerShellString(payloadDir) + "'");
            sb.AppendLine("$targetDir = '" + EscapePowerShellString(appDir) + "'");
            sb.AppendLine("$restartExe = '" + EscapePowerShellString(restartExePath) + "'");
            sb.AppendLine("$resultFile = '" + EscapePowerShellString(resultPath) + "'");
            sb.AppendLine("$errorFile = '" + EscapePowerShellString(errorPath) + "'");
            sb.AppendLine("$version = '" + EscapePowerShellString(version) + "'");
            sb.AppendLine("for ($i = 0; $i -lt 80; $i++) {");
            sb.AppendLine("  $p = Get-Process -Id $pidToWait -ErrorAction SilentlyContinue");
            sb.AppendLine("  if (-not $p) { break }");
            sb.AppendLine("  Start-Sleep -Milliseconds 500");
            sb.AppendLine("}");
            sb.AppendLine("try {");
            // Removes an error file left by an earlier failed attempt, so it is not read as this
            // attempt's result.
            sb.AppendLine("  if (Test-Path -LiteralPath $errorFile) { Remove-Item -LiteralPath $errorFile -Force }");
            sb.AppendLine("  Copy-Item -Path (Join-Path $sourceDir '*') -Destination $targetDir -Recurse -Force");
            sb.AppendLine("  Set-Content -LiteralPath $resultFile -Value $version -Encoding UTF8");
            sb.AppendLine("  Start-Process -FilePath $restartExe -WorkingDirectory $targetDir");
            sb.AppendLine("} catch {");
            sb.AppendLine("  Set-Content -LiteralPath $errorFile -Value $_.Exception.Message -Encoding UTF8");
            // Rethrown so the script exits with an error after recording the message.
            sb.AppendLine("  throw");
            sb.AppendLine("}");

            File.WriteAllText(scriptPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Output goes inside single-quoted PowerShell literals, where only ' is special and is
        /// escaped by doubling: a'b becomes 'a''b'.
        /// </summary>
        private static string EscapePowerShellString(string value)
        {
            if (value == null)
                return "";

            return value.Replace("'", "''");
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only absolute URLs with the https scheme pass. Relative paths and http URLs return
        /// false.
        /// </summary>
        private static bool IsHttpsUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureHttpsUrl(string url, string fieldName)
        {
            if (!IsHttpsUrl(url))
                throw new InvalidOperationException(fieldName + " must be an HTTPS URL.");
        }

        /// <summary>
        /// "sha256" takes precedence, and "sha256Hash" is used only when the first is empty. Having
        /// neither rejects the update.
        /// </summary>
        private static void VerifyDownloadedUpdate(string zipPath, UpdateManifest manifest)
        {
            string expectedHash = NormalizeHex(manifest.Sha256);
            if (string.IsNullOrWhiteSpace(expectedHash))
                expectedHash = NormalizeHex(manifest.Sha256Hash);

            if (string.IsNullOrWhiteSpace(expectedHash))
                throw new InvalidDataException("Update manifest does not contain a SHA-256 hash.");

            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(zipPath))
            {
                // BitConverter yields "AB-CD-…". Removing the dashes leaves 64 hex characters,
                // compared case-insensitively.
                string actualHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded update hash does not match the manifest.");
            }
        }

        /// <summary>
        /// Example: " ab-cd ef " becomes "ABCDEF". Null or whitespace gives "".
        /// </summary>
        private static string NormalizeHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value.Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// The trailing separator matters: without it, ".../payload2/x" would pass a prefix test
        /// against ".../payload".
        /// </summary>
        private static void ValidateZipArchive(string zipPath, string extractDirectory)
        {
            string fullExtractDirectory = Path.GetFullPath(extractDirectory);
            if (!fullExtractDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                fullExtractDirectory += Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string destinationPath = Path.GetFullPath(Path.Combine(extractDirectory, entry.FullName));
                    if (!destinationPath.StartsWith(fullExtractDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Update archive contains an unsafe file path.");
                }
            }
        }

        /// <summary>
        /// With several nested copies of the exe, the first path in ordinal, case-insensitive order
        /// wins. When none is found, the root is returned and the caller's existence check fails.
        /// </summary>
        private static string ResolveUpdatePayloadRoot(string payloadDir)
        {
            string directExe = Path.Combine(payloadDir, "FlightMSFS.exe");
            if (File.Exists(directExe))
                return payloadDir;

            string[] exeFiles = Directory.GetFiles(payloadDir, "FlightMSFS.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                return payloadDir;

            Array.Sort(exeFiles, StringComparer.OrdinalIgnoreCase);
            return Path.GetDirectoryName(exeFiles[0]) ?? payloadDir;
        }

        /// <summary>
        /// Only leading characters are stripped. Trailing whitespace is left for the JSON parser.
        /// </summary>
        private static string TrimJsonPrefix(string json)
        {
            if (string.IsNullOrEmpty(json))
                return "";

            // UTF-8 BOM, ZERO WIDTH SPACE и обычные пробельные символы в начале.
            return json.TrimStart(new[] { '\uFEFF', '\u200B', ' ', '\t', '\r', '\n' });
        }
    }
}
