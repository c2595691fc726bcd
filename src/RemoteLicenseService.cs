/*
 * Talks to a remote license server over HTTP, both for a demo mode tied to the machine's hardware
 * fingerprint and for keyed licenses with launch counting, sessions, rebind codes and email-check
 * codes. Each public call first checks IsConfigured. It then builds a JSON payload whose "mode"
 * field names the operation and sends it through Post, which resolves the endpoint with
 * BuildFunctionUrl and blocks until the reply arrives. Replies are mapped into
 * LicenseOperationResult, with a default for each missing field. Exceptions raised inside the
 * request are logged to LicenseDiagnostics and returned as results with TransportError set.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MSFS2024_VIP
{
    internal static class RemoteLicenseService
    {
        /// <summary>
        /// Appended to the base URL path by BuildFunctionUrl, unless the path already ends with it.
        /// </summary>
        private const string FunctionName = "license-check";
        /// <summary>
        /// Used as HttpClient.Timeout, so one Post waits about eight seconds at most before
        /// throwing, and callers turn that into a transport error.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Only the URL decides this; the anon key is optional and only adds headers in Post.
        /// </summary>
        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseServerUrl);

        /// <summary>
        /// Registers this machine's fingerprint for demo use. With no server configured it reports
        /// success with the locally held RemainingLaunches. TryConsumeDemoLaunch reports failure in
        /// the same case.
        /// </summary>
        public static LicenseOperationResult TryRegisterDemoMachine()
        {
            if (!IsConfigured)
            {
                LicenseDiagnostics.Write("demo_register skipped | server not configured");
                return new LicenseOperationResult { Ok = true, Message = "", LicenseType = "demo", RemainingLaunches = LicenseManager.RemainingLaunches };
            }

            try
            {
                // Only the first eight characters of each fingerprint reach the log, through
                // MaskFingerprint.
                LicenseDiagnostics.Write(
                    "demo_register start | fingerprint=" + MaskFingerprint(LicenseManager.CurrentHardwareFingerprint) +
                    " | bound=" + MaskFingerprint(SettingsManager.Settings.BoundHardwareFingerprint ?? ""));
                // Demo requests carry no license key. The server gets the current fingerprint and
                // the one bound in settings, which is sent as "" when none is bound.
                var response = Post(new JObject
                {
                    ["mode"] = "demo_register",
                    ["fingerprint"] = LicenseManager.CurrentHardwareFingerprint,
                    ["boundFingerprint"] = SettingsManager.Settings.BoundHardwareFingerprint ?? ""
                });

                LicenseDiagnostics.Write(
                    "demo_register response | ok=" + (response.Value<bool?>("ok") ?? false) +
                    " | remaining=" + (response.Value<int?>("remainingLaunches") ?? 0) +
                    " | message=" + (response.Value<string>("message") ?? ""));
                // Missing fields default to ok false, licenseType "demo" and remainingLaunches 0.
                // TransportError reads the "_transportError" flag that Post adds on a non-success
                // HTTP status.
                return new LicenseOperationResult
                {
                    Ok = response.Value<bool?>("ok") ?? false,
                    Message = response.Value<string>("message") ?? "",
                    LicenseType = response.Value<string>("licenseType") ?? "demo",
                    RemainingLaunches = response.Value<int?>("remainingLaunches") ?? 0,
                    Blocked = response.Value<bool?>("blocked") ?? false,
                    TransportError = response.Value<bool?>("_transportError") ?? false
                };
            }
            catch (Exception ex)
            {
                // Reached on network failure, timeout, or a body that JObject.Parse cannot read;
                // RemainingLaunches stays 0 here.
                LicenseDiagnostics.Write("demo_register exception | " + ex.Message);
                return new LicenseOperationResult
                {
                    Ok = false,
                    Message = ex.Message,
                    LicenseType = "demo",
                    TransportError = true
                };
            }
        }

        /// <summary>
        /// Asks the server to spend one demo launch. Unlike registration, an unconfigured server
        /// yields Ok false with TransportError, so no launch is granted without a server.
        /// </summary>
        public static LicenseOperationResult TryConsumeDemoLaunch()
        {
            if (!IsConfigured)
            {
                LicenseDiagnostics.Write("demo_consume skipped | server not configured");
                return new LicenseOperationResult { Ok = false, Message = "Server is not configured.", LicenseType = "demo", TransportError = true };
            }

            try
            {
                LicenseDiagnostics.Write(
                    "demo_consume start | fingerprint=" + MaskFingerprint(LicenseManager.CurrentHardwareFingerprint) +
                    " | bound=" + MaskFingerprint(SettingsManager.Settings.BoundHardwareFingerprint ?? ""));
                var response = Post(new JObject
                {
                    ["mode"] = "demo_consume",
                    ["fingerprint"] = LicenseManager.CurrentHardwareFingerprint,
                    ["boundFingerprint"] = SettingsManager.Settings.BoundHardwareFingerprint ?? ""
                });

                LicenseDiagnostics.Write(
                    "demo_consume response | ok=" + (response.Value<bool?>("ok") ?? false) +
                    " | remaining=" + (response.Value<int?>("remainingLaunches") ?? 0) +
                    " | message=" + (response.Value<string>("message") ?? ""));
                // Same mapping and defaults as in TryRegisterDemoMachine.
                return new LicenseOperationResult
                {
                    Ok = response.Value<bool?>("ok") ?? false,
                    Message = response.Value<string>("message") ?? "",
                    LicenseType = response.Value<string>("licenseType") ?? "demo",
                    RemainingLaunches = response.Value<int?>("remainingLaunches") ?? 0,
                    Blocked = response.Value<bool?>("blocked") ?? false,
                    TransportError = response.Value<bool?>("_transportError") ?? false
                };
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Write("demo_consume exception | " + ex.Message);
                return new LicenseOperationResult { Ok = false, Message = ex.Message, LicenseType = "demo", TransportError = true };
            }
        }
        /// <summary>
        /// The keyed operations below differ only in the mode string and in which of email, session
        /// id and code they fill in. PostLicenseOperation leaves blank values out of the payload.
        /// </summary>
        public static LicenseOperationResult TryActivateLicense(string rawKey, string ownerEmail)
            => PostLicenseOperation("activate_license", rawKey, ownerEmail, "", "");

        public static LicenseOperationResult TryConsumeLicenseLaunch(string rawKey)
            => PostLicenseOperation("consume_launch", rawKey, "", "", "");

        /// <summary>
        /// The result's SessionId is the one the server returns, or this sessionId when the reply
        /// has none.
        /// </summary>
        public static LicenseOperationResult TryStartSession(string rawKey, string sessionId)
            => PostLicenseOperation("session_start", rawKey, "", sessionId);

        public static LicenseOperationResult TryHeartbeat(string rawKey, string sessionId)
            => PostLicenseOperation("session_ping", rawKey, "", sessionId);

        public static LicenseOperationResult TryRequestRebind(string rawKey, string ownerEmail)
            => PostLicenseOperation("request_rebind_code", rawKey, ownerEmail, "");

        public static LicenseOperationResult TryConfirmRebind(string rawKey, string ownerEmail, string code)
            => PostLicenseOperation("confirm_rebind_code", rawKey, ownerEmail, "", code);

        public static LicenseOperationResult TryRequestEmailCheck(string rawKey, string ownerEmail)
            => PostLicenseOperation("request_email_check_code", rawKey, ownerEmail, "");

        public static LicenseOperationResult TryConfirmEmailCheck(string rawKey, string ownerEmail, string code)
            => PostLicenseOperation("confirm_email_check_code", rawKey, ownerEmail, "", code);

        /// <summary>
        /// Ends a session without reporting back. It does nothing when there is no server, key or
        /// session id, ignores the reply, and swallows every exception, so a failed request never
        /// reaches the caller.
        /// </summary>
        public static void TryEndSession(string rawKey, string sessionId)
        {
            if (!IsConfigured || string.IsNullOrWhiteSpace(rawKey) || string.IsNullOrWhiteSpace(sessionId))
                return;

            try
            {
                Post(new JObject
                {
                    ["mode"] = "session_end",
                    ["key"] = LicenseManager.NormalizeKey(rawKey),
                    ["fingerprint"] = LicenseManager.CurrentHardwareFingerprint,
                    ["sessionId"] = sessionId
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared path for all keyed operations. The key always goes through
        /// LicenseManager.NormalizeKey, and the email goes through NormalizeEmail when one is
        /// given, before anything is sent.
        /// </summary>
        private static LicenseOperationResult PostLicenseOperation(string mode, string rawKey, string ownerEmail, string sessionId, string code = "")
        {
            if (!IsConfigured)
            {
                LicenseDiagnostics.Write(mode + " skipped | server not configured");
                return new LicenseOperationResult { Ok = false, Message = "Server is not configured.", TransportError = true };
            }

            try
            {
                LicenseDiagnostics.Write(mode + " start");
                var payload = new JObject
                {
                    ["mode"] = mode,
                    ["key"] = LicenseManager.NormalizeKey(rawKey),
                    ["fingerprint"] = LicenseManager.CurrentHardwareFingerprint
                };
                // Optional fields are added only when non-blank. For example, TryHeartbeat sends
                // mode, key, fingerprint and sessionId, but no email or code.
                if (!string.IsNullOrWhiteSpace(ownerEmail))
                    payload["email"] = LicenseManager.NormalizeEmail(ownerEmail);
                if (!string.IsNullOrWhiteSpace(sessionId))
                    payload["sessionId"] = sessionId;
                if (!string.IsNullOrWhiteSpace(code))
                    payload["code"] = code;

                var response = Post(payload);
                LicenseDiagnostics.Write(
                    mode + " response | ok=" + (response.Value<bool?>("ok") ?? false) +
                    " | remaining=" + (response.Value<int?>("remainingLaunches") ?? 0) +
                    " | message=" + (response.Value<string>("message") ?? ""));
                // LicenseType defaults to "" here rather than "demo". SessionId falls back to the
                // id that was sent, so a heartbeat reply without sessionId keeps the caller's id.
                return new LicenseOperationResult
                {
                    Ok = response.Value<bool?>("ok") ?? false,
                    Message = response.Value<string>("message") ?? "",
                    LicenseType = response.Value<string>("licenseType") ?? "",
                    RemainingLaunches = response.Value<int?>("remainingLaunches") ?? 0,
                    Blocked = response.Value<bool?>("blocked") ?? false,
                    TransportError = response.Value<bool?>("_transportError") ?? false,
                    SessionId = response.Value<string>("sessionId") ?? sessionId
                };
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Write(mode + " exception | " + ex.Message);
                // On an exception LicenseType and SessionId stay "" and RemainingLaunches stays 0.
                return new LicenseOperationResult { Ok = false, Message = ex.Message, TransportError = true };
            }
        }

        /// <summary>
        /// Sends one JSON request synchronously and returns the parsed reply. It catches nothing,
        /// so network errors, timeouts and unparsable bodies throw to the caller.
        /// </summary>
        private static JObject Post(JObject payload)
        {
            var url = BuildFunctionUrl();
            var mode = payload.Value<string>("mode") ?? "";
            LicenseDiagnostics.Write("http post | mode=" + mode + " | url=" + url);
            // A new HttpClient is created for each request and disposed when Post returns.
            using var client = new HttpClient();
            using var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
            client.Timeout = RequestTimeout;
            // The anon key is sent both as an apikey header and as a Bearer token. This happens
            // only when a key is set and the URL is not on functions.yandexcloud.net.
            if (!IsDirectYandexFunctionUrl(url) &&
                !string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseServerAnonKey))
            {
                client.DefaultRequestHeaders.Add("apikey", SettingsManager.Settings.LicenseServerAnonKey);
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SettingsManager.Settings.LicenseServerAnonKey);
            }

            // GetAwaiter().GetResult() blocks the calling thread until the reply comes or the
            // timeout expires.
            var response = client.PostAsync(url, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            LicenseDiagnostics.Write("http response | mode=" + mode + " | status=" + (int)response.StatusCode);
            // An empty body is replaced with a fixed failure object carrying a Russian message, so
            // the parse below still yields ok false.
            if (string.IsNullOrWhiteSpace(body))
                body = "{\"ok\":false,\"message\":\"Пустой ответ сервера лицензии.\"}";

            var json = JObject.Parse(body);
            // A non-success status keeps the server's own message if it sent one, and otherwise
            // gets one like "HTTP 503". Either way the reply is flagged with _transportError. A
            // 2xx reply with ok false is not flagged.
            if (!response.IsSuccessStatusCode && json["message"] == null)
                json["message"] = "HTTP " + (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                json["_transportError"] = true;

            return json;
        }

        private static string BuildFunctionUrl()
        {
            var baseUrl = SettingsManager.Settings.LicenseServerUrl.Trim().TrimEnd('/');
            // For functions.yandexcloud.net URLs, any "/functions/v1/" part is cut off together
            // with everything after it, so ".../abc/functions/v1/license-check" becomes ".../abc".
            // No function name is appended.
            if (baseUrl.IndexOf("functions.yandexcloud.net/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var invokeIndex = baseUrl.IndexOf("/functions/v1/", StringComparison.OrdinalIgnoreCase);
                return invokeIndex >= 0 ? baseUrl.Substring(0, invokeIndex).TrimEnd('/') : baseUrl;
            }

            return baseUrl.EndsWith("/" + FunctionName, StringComparison.OrdinalIgnoreCase)
                ? baseUrl
                : baseUrl + "/functions/v1/" + FunctionName;
        }

        private static bool IsDirectYandexFunctionUrl(string url)
        {
            return !string.IsNullOrWhiteSpace(url) &&
                   url.IndexOf("functions.yandexcloud.net/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps the first eight characters of the trimmed value and marks the cut with "...". For
        /// example, "ABCDEF123456" is logged as "ABCDEF12...". Values of eight characters or fewer
        /// are logged whole, and a blank value gives "".
        /// </summary>
        private static string MaskFingerprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Trim();
            return value.Length <= 8 ? value : value.Substring(0, 8) + "...";
        }

        /// <summary>
        /// Result of every license call, with string members starting as "". TransportError is set
        /// when no server is configured, the request threw, or the HTTP status was not a success.
        /// Ok false without it means the server answered and declined.
        /// </summary>
        internal sealed class LicenseOperationResult
        {
            public bool Ok { get; set; }
            public string Message { get; set; } = "";
            public string LicenseType { get; set; } = "";
            public int RemainingLaunches { get; set; }
            public bool Blocked { get; set; }
            public bool TransportError { get; set; }
            public string SessionId { get; set; } = "";
        }
    }
}
