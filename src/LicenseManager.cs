/*
 * Keeps the license state held in SettingsManager.Settings and decides whether the program, a
 * launch or a scenario may proceed. That state covers the key, plan type, remaining launch count,
 * two hardware fingerprints and two timestamps. InitializeProtection runs the startup checks.
 * ConsumeLaunchOnce and ValidateBeforeScenarioStart spend launches through RemoteLicenseService.
 * StartRuntimeSession opens a server session that an hourly heartbeat refreshes until
 * StopRuntimeSession closes it. Every change is written through SaveProtectedState, which stores a
 * SHA-256 signature of the license fields, so a later start can spot edited settings and fall back
 * to demo. When the server cannot be reached, a licensed run may continue for 30 minutes after the
 * last successful validation, and a keyless machine with launches left counts them down locally.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MSFS2024_VIP
{
    internal static class LicenseManager
    {
        /// <summary>
        /// A fixed key that TryActivate refuses before any server call, writing a diagnostic line
        /// with the masked fingerprint.
        /// </summary>
        private const string HoneypotLicenseKey = "HACK-2026-TRY-NOT";
        /// <summary>
        /// Prefix of every signature payload in both formulas. Changing it makes each stored
        /// signature fail, and InitializeProtection then wipes the license fields back to demo.
        /// </summary>
        private const string StateSignatureSalt = "MSFS2024_VIP_LICENSE_STATE_V1";
        /// <summary>
        /// Age in days of LastEmailVerificationUtc at which IsEmailVerificationRequired asks
        /// unlimited licenses to confirm again. Exactly 20.0 days already counts as due.
        /// </summary>
        private const int EmailVerificationIntervalDays = 20;
        /// <summary>
        /// Minutes after LastLicenseValidationUtc during which a transport failure still lets a
        /// licensed run continue. For example, after a validation at 10:00 UTC, a failure at 10:30
        /// is still allowed but one at 10:31 is not.
        /// </summary>
        private const int OfflineLicenseGraceMinutes = 30;
        /// <summary>
        /// 3,600,000 ms is one hour. It is passed to the Timer as both the first delay and the
        /// period, so the first heartbeat fires an hour after the session opens.
        /// </summary>
        private const int HeartbeatIntervalMs = 3600000;
        /// <summary>
        /// Set on the first ConsumeLaunchOnce call, even when that call returns early, so later
        /// calls in the same process do nothing.
        /// </summary>
        private static bool _launchConsumed;
        /// <summary>
        /// Set by TryAllowOfflineGrace and kept until InitializeProtection clears it. While set,
        /// StartRuntimeSession skips the server, and ValidateBeforeScenarioStart passes as long as
        /// the 30-minute window still holds.
        /// </summary>
        private static bool _offlineGraceActiveForRun;
        /// <summary>
        /// Filled lazily by CurrentHardwareFingerprint. A blank result from the provider is not
        /// cached, so the next read asks again.
        /// </summary>
        private static string _currentFingerprint;
        private static Timer _heartbeatTimer;
        /// <summary>
        /// Empty while no server session is open. When non-empty, it is the id that heartbeats and
        /// TryEndSession send. Read and written under _sessionSync.
        /// </summary>
        private static string _runtimeSessionId = "";
        /// <summary>
        /// Lock shared by session start, scenario validation, the timer heartbeat and session stop.
        /// A heartbeat therefore cannot run between a session id being assigned and its server call
        /// completing.
        /// </summary>
        private static readonly object _sessionSync = new object();

        /// <summary>
        /// Reason shown after a failed TryActivate. It is reset at the start of TryActivate,
        /// TryRequestRebind and TryConfirmRebind.
        /// </summary>
        public static string LastActivationError { get; private set; } = "";
        /// <summary>
        /// Set together with StartupBlockMessage by MarkServerUnavailableIfTransportError.
        /// InitializeProtection clears both at the start of each run.
        /// </summary>
        public static bool ServerUnavailableOnStartup { get; private set; }
        public static string StartupBlockMessage { get; private set; } = "";
        public static string CurrentHardwareFingerprint
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentFingerprint))
                    _currentFingerprint = HardwareFingerprintProvider.GetFingerprint();

                return _currentFingerprint;
            }
        }

        /// <summary>
        /// Clamps the stored count at zero, so a negative value in the settings reads as 0.
        /// </summary>
        public static int RemainingLaunches
        {
            get { return Math.Max(0, SettingsManager.Settings.RemainingLicenseLaunches); }
        }

        public static bool HasLaunchesRemaining
        {
            // True only when the installation is bound here, the license fingerprint matches or is
            // empty, and there are launches left or the plan is unlimited.
            get { return IsBoundToCurrentMachine() && IsCurrentMachineAuthorized() && (RemainingLaunches > 0 || IsUnlimitedLicense()); }
        }

        /// <summary>
        /// Demo means no stored key; the stored license type is not consulted.
        /// </summary>
        public static bool IsDemoMode()
        {
            return string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey);
        }

        /// <summary>
        /// Type names are trimmed and compared in lower case. A count of 999999 or more counts as
        /// unlimited whatever the type, so a "limited" type holding 1000000 launches returns true.
        /// </summary>
        public static bool IsUnlimitedLicense()
        {
            string type = (SettingsManager.Settings.LicenseType ?? "").Trim().ToLowerInvariant();
            int remaining = RemainingLaunches;
            return type == "plus" ||
                   type == "premium" ||
                   type == "reis_plus" ||
                   type == "reis_premium" ||
                   type == "full" ||
                   type == "full_plus" ||
                   type == "unlimited" ||
                   remaining >= 999999;
        }

        /// <summary>
        /// Exact names are checked on the raw lower-cased type. The Contains checks run on a copy
        /// with spaces and hyphens turned into underscores, so "Reis Premium" and "reis-premium"
        /// both match, as does a type containing the Cyrillic fragment.
        /// </summary>
        public static bool IsPremiumLicense()
        {
            string raw = (SettingsManager.Settings.LicenseType ?? "").Trim().ToLowerInvariant();
            string normalized = raw.Replace(" ", "_").Replace("-", "_");
            return raw == "premium" ||
                   raw == "reis_premium" ||
                   raw == "full_plus" ||
                   normalized.Contains("premium") ||
                   normalized.Contains("прем");
        }

        /// <summary>
        /// The mission name is first normalized by ServiceTypeHelper, so the comparisons below are
        /// against its canonical names. Two mission types are open to every plan, demo included.
        /// Three require IsPremiumLicense. Any other name is refused.
        /// </summary>
        public static bool IsMissionAllowed(string missionType)
        {
            string normalized = ServiceTypeHelper.NormalizeMissionType(missionType);
            if (normalized == "Свободный полёт" ||
                normalized == "VIP перевозка")
            {
                return true;
            }

            if (normalized == "Перевозка пассажиров" ||
                normalized == "Медицинский рейс" ||
                normalized == "Перевозка грузов")
            {
                return IsPremiumLicense();
            }

            return false;
        }

        /// <summary>
        /// Checks run in priority order: premium, then the plus family or a count of 999999 or
        /// more, then any stored key, else demo. "full_plus" therefore gets the premium name
        /// because premium is tested first, while "full" gets the plus name.
        /// </summary>
        public static string GetLicensePlanName()
        {
            string type = (SettingsManager.Settings.LicenseType ?? "").Trim().ToLowerInvariant();
            if (IsPremiumLicense())
            {
                return "Рейс Плюс Premium";
            }

            if (type == "plus" ||
                type == "reis_plus" ||
                type == "full" ||
                type == "unlimited" ||
                RemainingLaunches >= 999999)
            {
                return "Рейс Плюс";
            }

            if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                return "Базовая";
            }

            return "Демо";
        }

        /// <summary>
        /// Startup pass, meant to run before ConsumeLaunchOnce and scenario checks because it
        /// clears the per-run offline and startup-block flags they set.
        /// </summary>
        public static void InitializeProtection()
        {
            ServerUnavailableOnStartup = false;
            StartupBlockMessage = "";
            _offlineGraceActiveForRun = false;
            LicenseDiagnostics.Write(
                "initialize start | fingerprint=" + MaskFingerprint(CurrentHardwareFingerprint) +
                " | licenseKeyEmpty=" + string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) +
                " | configured=" + RemoteLicenseService.IsConfigured);
            // Collects whether any field changed, so the settings are signed and written once at
            // the end instead of after each step.
            bool mutated = false;

            // On the first run the installation is bound to this machine's fingerprint. Later runs
            // compare against it through IsBoundToCurrentMachine.
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.BoundHardwareFingerprint))
            {
                SettingsManager.Settings.BoundHardwareFingerprint = CurrentHardwareFingerprint;
                mutated = true;
            }

            // A signature that matches neither the current nor the legacy formula wipes key, type,
            // count, license fingerprint and validation time. The bound fingerprint and owner
            // email are kept.
            if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseStateSignature))
            {
                if (!IsStateSignatureValid())
                {
                    SettingsManager.Settings.RemainingLicenseLaunches = 0;
                    SettingsManager.Settings.LicenseKey = "";
                    SettingsManager.Settings.LicenseType = "demo";
                    SettingsManager.Settings.LicenseHardwareFingerprint = "";
                    SettingsManager.Settings.LastLicenseValidationUtc = "";
                    mutated = true;
                }
                else if ((IsLegacyStateSignatureValid() && HasLicenseKey()) ||
                         ShouldMigrateMissingValidationUtc())
                {
                    MarkServerValidationSucceeded("migrate_missing_validation");
                    mutated = true;
                }
            }
            else
            {
                // With no signature at all nothing is reset; setting mutated makes the final save
                // sign whatever values are present.
                mutated = true;
            }

            // Running on a machine other than the bound one zeroes the launch count.
            if (!IsBoundToCurrentMachine() && SettingsManager.Settings.RemainingLicenseLaunches != 0)
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                mutated = true;
            }

            // A keyless machine registers as demo with the server and adopts the returned count
            // and type. A transport error leaves local values untouched. Any other failure zeroes
            // launches and forces the demo type.
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) &&
                RemoteLicenseService.IsConfigured)
            {
                RemoteLicenseService.LicenseOperationResult registerResult =
                    RemoteLicenseService.TryRegisterDemoMachine();
                if (!registerResult.Ok)
                {
                    LicenseDiagnostics.Write("initialize demo_register failed | message=" + registerResult.Message);
                    if (!registerResult.TransportError)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = 0;
                        SettingsManager.Settings.LicenseType = "demo";
                        mutated = true;
                    }
                }
                else
                {
                    // A negative count from the server is clamped to 0, and a blank type becomes
                    // "demo".
                    int remaining = Math.Max(0, registerResult.RemainingLaunches);
                    string type = string.IsNullOrWhiteSpace(registerResult.LicenseType) ? "demo" : registerResult.LicenseType;
                    LicenseDiagnostics.Write("initialize demo_register ok | remaining=" + remaining + " | type=" + type);
                    if (SettingsManager.Settings.RemainingLicenseLaunches != remaining)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = remaining;
                        mutated = true;
                    }

                    // Compared case-insensitively, so a difference only in letter case does not
                    // trigger a rewrite.
                    if (!string.Equals(SettingsManager.Settings.LicenseType ?? "", type, StringComparison.OrdinalIgnoreCase))
                    {
                        SettingsManager.Settings.LicenseType = type;
                        mutated = true;
                    }
                }
            }

            if (mutated)
            {
                SaveProtectedState();
            }
        }

        /// <summary>
        /// Spends one launch per process for keyed licenses through the server.
        /// </summary>
        public static void ConsumeLaunchOnce()
        {
            if (_launchConsumed)
            {
                return;
            }

            _launchConsumed = true;

            if (!IsBoundToCurrentMachine())
            {
                return;
            }

            // The server applies the launch and returns the new count and type.
            if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) &&
                RemoteLicenseService.IsConfigured)
            {
                RemoteLicenseService.LicenseOperationResult consumeResult =
                    RemoteLicenseService.TryConsumeLicenseLaunch(SettingsManager.Settings.LicenseKey);
                // Failure handling has three outcomes. A transport error within the offline window
                // returns with grace active. A transport error outside it sets the startup block.
                // A server rejection zeroes launches and saves. No failure path decrements the
                // local count.
                if (!consumeResult.Ok)
                {
                    if (TryAllowOfflineGrace(consumeResult, "Сервер лицензий недоступен. Проверка ключа не выполнена."))
                    {
                        return;
                    }

                    MarkServerUnavailableIfTransportError(consumeResult, "Сервер лицензий недоступен. Проверка ключа не выполнена.");
                    if (!consumeResult.TransportError)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = 0;
                        SaveProtectedState();
                    }

                    return;
                }

                // A blank type from the server keeps the stored one.
                if (!string.IsNullOrWhiteSpace(consumeResult.LicenseType))
                {
                    SettingsManager.Settings.LicenseType = consumeResult.LicenseType;
                }

                SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, consumeResult.RemainingLaunches);
                MarkServerValidationSucceeded("consume_launch");
                SaveProtectedState();
                return;
            }

            // Keyless machines spend nothing here; demo launches are spent in
            // ValidateBeforeScenarioStart. A keyed machine with no configured server also falls
            // through without changes.
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                LicenseDiagnostics.Write("demo consume deferred until scenario start");
                return;
            }
        }

        /// <summary>
        /// Local checks run in order: empty key, the fixed refused key, empty email, machine
        /// binding. Each sets LastActivationError and returns false before any server call.
        /// </summary>
        public static bool TryActivate(string rawKey, string ownerEmail)
        {
            LastActivationError = "";

            string normalizedKey = NormalizeKey(rawKey);
            string normalizedEmail = NormalizeEmail(ownerEmail);
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                LastActivationError = "Введите ключ лицензии.";
                return false;
            }

            // Compared after NormalizeKey, so surrounding spaces or dash variants of that key are
            // refused as well.
            if (string.Equals(normalizedKey, HoneypotLicenseKey, StringComparison.Ordinal))
            {
                LicenseDiagnostics.Write("honeypot license key used | fingerprint=" + MaskFingerprint(CurrentHardwareFingerprint));
                LastActivationError = "Даже не пытайся взломать 😉";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                LastActivationError = "Введите email, указанный при покупке.";
                return false;
            }

            if (!IsBoundToCurrentMachine())
            {
                LastActivationError = "Эта копия программы привязана к другому ПК.";
                return false;
            }

            if (RemoteLicenseService.IsConfigured)
            {
                RemoteLicenseService.LicenseOperationResult activationResult =
                    RemoteLicenseService.TryActivateLicense(normalizedKey, normalizedEmail);
                // On failure no setting changes. A transport error adds a try-later notice in
                // front of any server text. A rejection shows the server text, or a default when
                // it is blank.
                if (!activationResult.Ok)
                {
                    if (activationResult.TransportError)
                    {
                        LastActivationError = string.IsNullOrWhiteSpace(activationResult.Message)
                            ? "Сервер лицензий временно недоступен. Ключ не изменен, попробуйте активацию позже."
                            : "Сервер лицензий временно недоступен. Ключ не изменен." + Environment.NewLine + activationResult.Message;
                    }
                    else
                    {
                        LastActivationError = string.IsNullOrWhiteSpace(activationResult.Message)
                            ? "Сервер лицензии отклонил ключ."
                            : activationResult.Message;
                    }
                    return false;
                }

                // On success the key, email, type (defaulting to "limited"), this machine's
                // fingerprint as the license fingerprint, the count and both timestamps are stored
                // and signed. Only then does a runtime session open.
                SettingsManager.Settings.LicenseKey = normalizedKey;
                SettingsManager.Settings.LicenseOwnerEmail = normalizedEmail;
                SettingsManager.Settings.LicenseType = string.IsNullOrWhiteSpace(activationResult.LicenseType)
                    ? "limited"
                    : activationResult.LicenseType;
                SettingsManager.Settings.LicenseHardwareFingerprint = CurrentHardwareFingerprint;
                SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, activationResult.RemainingLaunches);
                // Activation counts as an email check, so IsEmailVerificationRequired stays false
                // for the next 20 days.
                SettingsManager.Settings.LastEmailVerificationUtc = DateTime.UtcNow.ToString("O");
                MarkServerValidationSucceeded("activate_license");
                SaveProtectedState();
                StartRuntimeSession();
                return true;
            }

            // No configured server means activation cannot proceed at all.
            LastActivationError = "Сервер лицензий недоступен. Проверьте подключение к интернету.";
            return false;
        }

        /// <summary>
        /// Returns without a server call when no server is configured, offline grace is active for
        /// this run, or there is no key.
        /// </summary>
        public static void StartRuntimeSession()
        {
            if (!RemoteLicenseService.IsConfigured)
            {
                return;
            }

            if (_offlineGraceActiveForRun)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                return;
            }

            lock (_sessionSync)
            {
                // A non-empty id means a session is already open, so a second call opens nothing
                // new.
                if (!string.IsNullOrWhiteSpace(_runtimeSessionId))
                {
                    return;
                }

                // The id is assigned before the call and cleared on every failure path. A
                // non-empty id after this block therefore means the server accepted the session.
                _runtimeSessionId = Guid.NewGuid().ToString("N");
                RemoteLicenseService.LicenseOperationResult sessionResult =
                    RemoteLicenseService.TryStartSession(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
                if (!sessionResult.Ok)
                {
                    // A transport error within the offline window switches this run to grace.
                    // Outside the window it raises the startup block. A server rejection zeroes
                    // launches.
                    if (TryAllowOfflineGrace(sessionResult, "Сервер лицензий недоступен. Сессия лицензии не подтверждена."))
                    {
                        _runtimeSessionId = "";
                        return;
                    }

                    MarkServerUnavailableIfTransportError(sessionResult, "Сервер лицензий недоступен. Сессия лицензии не подтверждена.");
                    if (!sessionResult.TransportError)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = 0;
                        SaveProtectedState();
                    }

                    _runtimeSessionId = "";
                    return;
                }

                if (!string.IsNullOrWhiteSpace(sessionResult.LicenseType))
                {
                    SettingsManager.Settings.LicenseType = sessionResult.LicenseType;
                }

                SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, sessionResult.RemainingLaunches);
                MarkServerValidationSucceeded("session_start");
                SaveProtectedState();
                // Created only after the server accepted the session. The callback runs on a
                // thread-pool thread and takes the same lock.
                _heartbeatTimer = new Timer(
                    delegate { SendHeartbeat(); },
                    null,
                    HeartbeatIntervalMs,
                    HeartbeatIntervalMs);
            }
        }

        /// <summary>
        /// Gate before each scenario; on false, message holds the reason to show. Local binding and
        /// authorization checks come first, then server-side work.
        /// </summary>
        public static bool ValidateBeforeScenarioStart(out string message)
        {
            message = "";
            if (!IsBoundToCurrentMachine())
            {
                message = "Эта копия программы привязана к другому ПК.";
                return false;
            }

            if (!IsCurrentMachineAuthorized())
            {
                message = "Лицензия активирована на другом ПК.";
                return false;
            }

            // Demo skips this check, because its count is settled by the server or the local
            // fallback below.
            if (!IsDemoMode() && RemainingLaunches <= 0 && !IsUnlimitedLicense())
            {
                message = "Запуски по лицензии закончились.";
                return false;
            }

            // Without a server, only a keyless machine bound here with launches left may start,
            // and it spends one launch locally.
            if (!RemoteLicenseService.IsConfigured)
            {
                if (ShouldKeepDemoRunningOnTransportError())
                {
                    LicenseDiagnostics.Write("demo local fallback allowed | source=scenario server not configured | remaining=" + RemainingLaunches);
                    ConsumeLocalDemoLaunch("scenario server not configured");
                    return true;
                }

                message = "Сервер лицензий недоступен. Проверка запуска невозможна.";
                return false;
            }

            // Only keyed unlimited licenses can be due here; everything else returns false from
            // IsEmailVerificationRequired.
            if (IsEmailVerificationRequired())
            {
                message = "Требуется подтверждение email владельца лицензии.";
                return false;
            }

            // Demo path: the server consumes one launch. On a transport error with local launches
            // left, one is decremented locally (3 becomes 2) and the scenario starts. A server
            // rejection zeroes launches and forces the demo type.
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                RemoteLicenseService.LicenseOperationResult demoConsumeResult =
                    RemoteLicenseService.TryConsumeDemoLaunch();
                if (!demoConsumeResult.Ok)
                {
                    if (TryAllowDemoOfflineOnTransportError(demoConsumeResult, "scenario demo_consume"))
                    {
                        ConsumeLocalDemoLaunch("scenario demo_consume transport fallback");
                        return true;
                    }

                    message = string.IsNullOrWhiteSpace(demoConsumeResult.Message)
                        ? "Сервер лицензий отклонил демо-запуск."
                        : demoConsumeResult.Message;
                    if (!demoConsumeResult.TransportError)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = 0;
                        SettingsManager.Settings.LicenseType = "demo";
                        SaveProtectedState();
                    }
                    return false;
                }

                // After a successful server consume, the returned count is stored and the scenario
                // is allowed even if that count is 0.
                SettingsManager.Settings.LicenseType = string.IsNullOrWhiteSpace(demoConsumeResult.LicenseType)
                    ? "demo"
                    : demoConsumeResult.LicenseType;
                SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, demoConsumeResult.RemainingLaunches);
                SaveProtectedState();
                return true;
            }

            lock (_sessionSync)
            {
                // Grace granted earlier this run allows the scenario without a server call while
                // still inside 30 minutes of the last validation. After that, the session logic
                // below runs again.
                if (_offlineGraceActiveForRun &&
                    IsOfflineGraceAvailable())
                {
                    return true;
                }

                // Opens a session if none is open, as StartRuntimeSession does. Failures go to
                // message rather than setting the startup block.
                if (string.IsNullOrWhiteSpace(_runtimeSessionId))
                {
                    _runtimeSessionId = Guid.NewGuid().ToString("N");
                    RemoteLicenseService.LicenseOperationResult startResult =
                        RemoteLicenseService.TryStartSession(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
                    if (!startResult.Ok)
                    {
                        string fallback = "Сервер лицензий не подтвердил запуск сценария.";
                        if (TryAllowOfflineGrace(startResult, fallback))
                        {
                            _runtimeSessionId = "";
                            return true;
                        }

                        message = string.IsNullOrWhiteSpace(startResult.Message)
                            ? fallback
                            : startResult.Message;
                        if (!startResult.TransportError)
                        {
                            SettingsManager.Settings.RemainingLicenseLaunches = 0;
                            SaveProtectedState();
                        }
                        _runtimeSessionId = "";
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(startResult.LicenseType))
                    {
                        SettingsManager.Settings.LicenseType = startResult.LicenseType;
                    }

                    SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, startResult.RemainingLaunches);
                    MarkServerValidationSucceeded("scenario_session_start");
                    SaveProtectedState();
                    _heartbeatTimer = new Timer(
                        delegate { SendHeartbeat(); },
                        null,
                        HeartbeatIntervalMs,
                        HeartbeatIntervalMs);
                    // The answer follows the server's count. For example, a limited plan that
                    // comes back with 0 launches gets false even though the session opened.
                    return SettingsManager.Settings.RemainingLicenseLaunches > 0 || IsUnlimitedLicense();
                }

                // A session is already open, so the decision uses the stored count without
                // contacting the server.
                return RemainingLaunches > 0 || IsUnlimitedLicense();
            }
        }

        /// <summary>
        /// The timer is disposed before ending the session, so no further heartbeat is scheduled.
        /// The result of TryEndSession is ignored, and the id is cleared either way.
        /// </summary>
        public static void StopRuntimeSession()
        {
            lock (_sessionSync)
            {
                if (_heartbeatTimer != null)
                {
                    _heartbeatTimer.Dispose();
                    _heartbeatTimer = null;
                }

                if (!string.IsNullOrWhiteSpace(_runtimeSessionId) &&
                    !string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
                {
                    RemoteLicenseService.TryEndSession(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
                }

                _runtimeSessionId = "";
            }
        }

        /// <summary>
        /// An empty license fingerprint passes on any machine. That is the state before activation
        /// and after TryConfirmRebind clears it. Otherwise the comparison ignores case.
        /// </summary>
        public static bool IsCurrentMachineAuthorized()
        {
            string storedFingerprint = (SettingsManager.Settings.LicenseHardwareFingerprint ?? "");
            if (string.IsNullOrWhiteSpace(storedFingerprint))
            {
                return true;
            }

            return string.Equals(
                storedFingerprint,
                CurrentHardwareFingerprint,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the installation-level binding set on first start by InitializeProtection. An
        /// empty stored value passes, and the comparison ignores case.
        /// </summary>
        public static bool IsBoundToCurrentMachine()
        {
            string storedFingerprint = (SettingsManager.Settings.BoundHardwareFingerprint ?? "");
            if (string.IsNullOrWhiteSpace(storedFingerprint))
            {
                return true;
            }

            return string.Equals(
                storedFingerprint,
                CurrentHardwareFingerprint,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, turns the non-breaking hyphen, en dash and em dash into ASCII hyphens, and drops
        /// ordinary spaces; letter case is kept. For example, " AB–12 34 " becomes "AB-1234".
        /// </summary>
        public static string NormalizeKey(string rawKey)
        {
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return "";
            }

            return rawKey
                .Trim()
                .Replace("‑", "-")
                .Replace("–", "-")
                .Replace("—", "-")
                .Replace(" ", "");
        }

        /// <summary>
        /// Trimmed and lower-cased with invariant rules, so emails compare the same regardless of
        /// the system culture.
        /// </summary>
        public static string NormalizeEmail(string rawEmail)
        {
            if (string.IsNullOrWhiteSpace(rawEmail))
            {
                return "";
            }

            return rawEmail.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Keeps only characters char.IsDigit accepts and cuts the result to six. For example, "12
        /// 34-567" becomes "123456". Input with no digits becomes empty, which callers reject.
        /// </summary>
        public static string NormalizeCode(string rawCode)
        {
            if (string.IsNullOrWhiteSpace(rawCode))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(rawCode.Length);
            foreach (char ch in rawCode)
            {
                if (char.IsDigit(ch))
                {
                    builder.Append(ch);
                }
            }

            if (builder.Length > 6)
            {
                return builder.ToString(0, 6);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Applies only to keyed unlimited licenses. A missing or unparsable timestamp means
        /// verification is due. RoundtripKind keeps the "O" format's UTC marker, so the age is
        /// measured in UTC.
        /// </summary>
        public static bool IsEmailVerificationRequired()
        {
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                return false;
            }

            if (!IsUnlimitedLicense())
            {
                return false;
            }

            DateTime lastVerificationUtc;
            if (!DateTime.TryParse(
                SettingsManager.Settings.LastEmailVerificationUtc,
                null,
                DateTimeStyles.RoundtripKind,
                out lastVerificationUtc))
            {
                return true;
            }

            return (DateTime.UtcNow - lastVerificationUtc.ToUniversalTime()).TotalDays >= EmailVerificationIntervalDays;
        }

        /// <summary>
        /// Uses the stored key and email, not fresh input. A successful request changes no local
        /// state; the code is checked later by TryConfirmEmailVerification.
        /// </summary>
        public static bool TryRequestEmailVerification(out string message)
        {
            message = "";

            string normalizedKey = NormalizeKey(SettingsManager.Settings.LicenseKey);
            string normalizedEmail = NormalizeEmail(SettingsManager.Settings.LicenseOwnerEmail);

            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                message = "Введите ключ лицензии.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                message = "Введите email, указанный при покупке.";
                return false;
            }

            if (!RemoteLicenseService.IsConfigured)
            {
                message = "Сервер проверки email недоступен.";
                return false;
            }

            RemoteLicenseService.LicenseOperationResult result =
                RemoteLicenseService.TryRequestEmailCheck(normalizedKey, normalizedEmail);
            if (!result.Ok)
            {
                message = string.IsNullOrWhiteSpace(result.Message)
                    ? "Не удалось отправить пароль подтверждения."
                    : result.Message;
                return false;
            }

            message = string.IsNullOrWhiteSpace(result.Message) ? "Пароль подтверждения отправлен на email." : result.Message;
            return true;
        }

        /// <summary>
        /// The stored key and email are sent without an emptiness check; only the code is validated
        /// locally. Success refreshes type, count and both timestamps, then re-signs.
        /// </summary>
        public static bool TryConfirmEmailVerification(string code, out string message)
        {
            message = "";

            string normalizedKey = NormalizeKey(SettingsManager.Settings.LicenseKey);
            string normalizedEmail = NormalizeEmail(SettingsManager.Settings.LicenseOwnerEmail);
            string normalizedCode = NormalizeCode(code);

            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                message = "Введите пароль из Email.";
                return false;
            }

            if (!RemoteLicenseService.IsConfigured)
            {
                message = "Сервер проверки email недоступен.";
                return false;
            }

            RemoteLicenseService.LicenseOperationResult result =
                RemoteLicenseService.TryConfirmEmailCheck(normalizedKey, normalizedEmail, normalizedCode);
            if (!result.Ok)
            {
                message = string.IsNullOrWhiteSpace(result.Message)
                    ? "Не удалось подтвердить email."
                    : result.Message;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(result.LicenseType))
            {
                SettingsManager.Settings.LicenseType = result.LicenseType;
            }

            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, result.RemainingLaunches);
            SettingsManager.Settings.LastEmailVerificationUtc = DateTime.UtcNow.ToString("O");
            MarkServerValidationSucceeded("confirm_email_check");
            SaveProtectedState();

            message = string.IsNullOrWhiteSpace(result.Message) ? "Email подтверждён." : result.Message;
            return true;
        }

        /// <summary>
        /// First step of moving a license to another PC. On success only the owner email is stored;
        /// the license fingerprint stays until TryConfirmRebind.
        /// </summary>
        public static bool TryRequestRebind(string rawKey, string ownerEmail, out string message)
        {
            message = "";
            LastActivationError = "";

            string normalizedKey = NormalizeKey(rawKey);
            string normalizedEmail = NormalizeEmail(ownerEmail);

            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                message = "Введите ключ лицензии.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                message = "Введите email, указанный при покупке.";
                return false;
            }

            if (!RemoteLicenseService.IsConfigured)
            {
                message = "Сервер перепривязки недоступен.";
                return false;
            }

            RemoteLicenseService.LicenseOperationResult result =
                RemoteLicenseService.TryRequestRebind(normalizedKey, normalizedEmail);
            if (!result.Ok)
            {
                message = string.IsNullOrWhiteSpace(result.Message)
                    ? "Не удалось отправить код подтверждения."
                    : result.Message;
                return false;
            }

            SettingsManager.Settings.LicenseOwnerEmail = normalizedEmail;
            SaveProtectedState();
            message = string.IsNullOrWhiteSpace(result.Message)
                ? "Код подтверждения отправлен на email. Введите его ниже и подтвердите смену ПК."
                : result.Message;
            return true;
        }

        /// <summary>
        /// After the server accepts the code, the license fingerprint is cleared.
        /// IsCurrentMachineAuthorized then passes here, and the next TryActivate records this
        /// machine. BoundHardwareFingerprint is not touched.
        /// </summary>
        public static bool TryConfirmRebind(string rawKey, string ownerEmail, string code, out string message)
        {
            message = "";
            LastActivationError = "";

            string normalizedKey = NormalizeKey(rawKey);
            string normalizedEmail = NormalizeEmail(ownerEmail);
            string normalizedCode = NormalizeCode(code);

            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                message = "Введите ключ лицензии.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                message = "Введите email, указанный при покупке.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                message = "Введите код из письма.";
                return false;
            }

            if (!RemoteLicenseService.IsConfigured)
            {
                message = "Сервер перепривязки недоступен.";
                return false;
            }

            RemoteLicenseService.LicenseOperationResult result =
                RemoteLicenseService.TryConfirmRebind(normalizedKey, normalizedEmail, normalizedCode);
            if (!result.Ok)
            {
                message = string.IsNullOrWhiteSpace(result.Message)
                    ? "Не удалось подтвердить смену ПК."
                    : result.Message;
                return false;
            }

            SettingsManager.Settings.LicenseOwnerEmail = normalizedEmail;
            SettingsManager.Settings.LicenseHardwareFingerprint = "";
            SaveProtectedState();
            message = string.IsNullOrWhiteSpace(result.Message)
                ? "Код подтвержден. Теперь активируйте лицензию на этом ПК."
                : result.Message;
            return true;
        }

        /// <summary>
        /// Accepts either formula, so states signed before LastLicenseValidationUtc joined the
        /// payload still load.
        /// </summary>
        private static bool IsStateSignatureValid()
        {
            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseStateSignature ?? ""))
            {
                return false;
            }

            return IsCurrentStateSignatureValid() || IsLegacyStateSignatureValid();
        }

        /// <summary>
        /// Case-insensitive, since both sides are hex text.
        /// </summary>
        private static bool IsCurrentStateSignatureValid()
        {
            string storedSignature = (SettingsManager.Settings.LicenseStateSignature ?? "");
            if (string.IsNullOrWhiteSpace(storedSignature))
            {
                return false;
            }

            return string.Equals(
                storedSignature,
                ComputeStateSignature(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLegacyStateSignatureValid()
        {
            string storedSignature = (SettingsManager.Settings.LicenseStateSignature ?? "");
            if (string.IsNullOrWhiteSpace(storedSignature))
            {
                return false;
            }

            return string.Equals(
                storedSignature,
                ComputeLegacyStateSignature(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any change to a signed field must go through here, or the next InitializeProtection sees
        /// a mismatch and resets the license to demo. The signature is computed before Save so both
        /// are written together.
        /// </summary>
        private static void SaveProtectedState()
        {
            SettingsManager.Settings.LicenseStateSignature = ComputeStateSignature();
            SettingsManager.Save();
        }

        /// <summary>
        /// Runs on the timer thread under the lock. It skips when the session was closed or the key
        /// removed. Failures are handled as at session start, except the startup block is never
        /// raised.
        /// </summary>
        private static void SendHeartbeat()
        {
            lock (_sessionSync)
            {
                if (string.IsNullOrWhiteSpace(_runtimeSessionId) ||
                    string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
                {
                    return;
                }

                RemoteLicenseService.LicenseOperationResult heartbeatResult =
                    RemoteLicenseService.TryHeartbeat(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
                if (!heartbeatResult.Ok)
                {
                    if (TryAllowOfflineGrace(heartbeatResult, "Сервер лицензий недоступен. Активная сессия не подтверждена."))
                    {
                        return;
                    }

                    if (!heartbeatResult.TransportError)
                    {
                        SettingsManager.Settings.RemainingLicenseLaunches = 0;
                        SaveProtectedState();
                    }

                    return;
                }

                if (!string.IsNullOrWhiteSpace(heartbeatResult.LicenseType))
                {
                    SettingsManager.Settings.LicenseType = heartbeatResult.LicenseType;
                }

                SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, heartbeatResult.RemainingLaunches);
                MarkServerValidationSucceeded("session_ping");
                SaveProtectedState();
            }
        }

        /// <summary>
        /// Fields are joined with "|" in a fixed order after the salt. Reordering or adding a field
        /// invalidates every stored signature.
        /// </summary>
        private static string ComputeStateSignature()
        {
            string payload =
                StateSignatureSalt +
                "|" + (SettingsManager.Settings.BoundHardwareFingerprint ?? "") +
                "|" + (SettingsManager.Settings.LicenseHardwareFingerprint ?? "") +
                "|" + (SettingsManager.Settings.LicenseType ?? "") +
                "|" + (SettingsManager.Settings.LicenseKey ?? "") +
                "|" + (SettingsManager.Settings.LastEmailVerificationUtc ?? "") +
                "|" + (SettingsManager.Settings.LastLicenseValidationUtc ?? "") +
                "|" + SettingsManager.Settings.RemainingLicenseLaunches;

            return ComputeHash(payload);
        }

        /// <summary>
        /// Same as the current formula but without LastLicenseValidationUtc. InitializeProtection
        /// upgrades such states by stamping a validation time and re-saving.
        /// </summary>
        private static string ComputeLegacyStateSignature()
        {
            string payload =
                StateSignatureSalt +
                "|" + (SettingsManager.Settings.BoundHardwareFingerprint ?? "") +
                "|" + (SettingsManager.Settings.LicenseHardwareFingerprint ?? "") +
                "|" + (SettingsManager.Settings.LicenseType ?? "") +
                "|" + (SettingsManager.Settings.LicenseKey ?? "") +
                "|" + (SettingsManager.Settings.LastEmailVerificationUtc ?? "") +
                "|" + SettingsManager.Settings.RemainingLicenseLaunches;

            return ComputeHash(payload);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters.
        /// </summary>
        private static string ComputeHash(string payload)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(payload));
                StringBuilder builder = new StringBuilder(hashBytes.Length * 2);
                foreach (byte hashByte in hashBytes)
                {
                    builder.Append(hashByte.ToString("X2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// True for a keyed state that was never stamped as validated, on a machine the license
        /// fingerprint allows.
        /// </summary>
        private static bool ShouldMigrateMissingValidationUtc()
        {
            return HasLicenseKey() &&
                   string.IsNullOrWhiteSpace(SettingsManager.Settings.LastLicenseValidationUtc) &&
                   IsCurrentMachineAuthorized();
        }

        private static bool HasLicenseKey()
        {
            return !string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey);
        }

        /// <summary>
        /// Written in round-trip "O" format so TryGetLastLicenseValidationUtc can parse it back.
        /// The caller must save afterwards for the stamp to persist.
        /// </summary>
        private static void MarkServerValidationSucceeded(string source)
        {
            SettingsManager.Settings.LastLicenseValidationUtc = DateTime.UtcNow.ToString("O");
            LicenseDiagnostics.Write("license server validation ok | source=" + source);
        }

        /// <summary>
        /// Grants grace only for transport errors on a keyed license that is bound and authorized
        /// here, has launches left or is unlimited, and is within 30 minutes of the last
        /// validation. It then marks the whole run as offline.
        /// </summary>
        private static bool TryAllowOfflineGrace(
            RemoteLicenseService.LicenseOperationResult result,
            string fallbackMessage)
        {
            if (result == null || !result.TransportError)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                return false;
            }

            if (!IsBoundToCurrentMachine() || !IsCurrentMachineAuthorized())
            {
                return false;
            }

            if (RemainingLaunches <= 0 && !IsUnlimitedLicense())
            {
                return false;
            }

            if (!IsOfflineGraceAvailable())
            {
                return false;
            }

            _offlineGraceActiveForRun = true;
            LicenseDiagnostics.Write("offline grace allowed | " + GetOfflineGraceStatusText());
            return true;
        }

        /// <summary>
        /// Allows a demo scenario to run on a transport error when
        /// ShouldKeepDemoRunningOnTransportError holds. The caller then spends the launch locally.
        /// </summary>
        private static bool TryAllowDemoOfflineOnTransportError(
            RemoteLicenseService.LicenseOperationResult result,
            string source)
        {
            if (result == null || !result.TransportError)
            {
                return false;
            }

            if (!ShouldKeepDemoRunningOnTransportError())
            {
                return false;
            }

            LicenseDiagnostics.Write("demo offline fallback allowed | source=" + source + " | remaining=" + RemainingLaunches);
            return true;
        }

        /// <summary>
        /// Keyless, bound to this machine, and at least one launch left.
        /// </summary>
        private static bool ShouldKeepDemoRunningOnTransportError()
        {
            return string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) &&
                   IsBoundToCurrentMachine() &&
                   RemainingLaunches > 0;
        }

        /// <summary>
        /// Decrements with a floor at zero, so 1 becomes 0 and 0 stays 0. It also forces the demo
        /// type and signs the result.
        /// </summary>
        private static void ConsumeLocalDemoLaunch(string source)
        {
            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, SettingsManager.Settings.RemainingLicenseLaunches - 1);
            SettingsManager.Settings.LicenseType = "demo";
            SaveProtectedState();
            LicenseDiagnostics.Write(
                "demo local launch consumed | source=" + source + " | remaining=" + RemainingLaunches);
        }

        /// <summary>
        /// Unlike the demo fallback, this ignores the count, so a keyless machine with no launches
        /// left is still not blocked at startup.
        /// </summary>
        private static bool ShouldSuppressDemoStartupBlockOnTransportError()
        {
            return string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) &&
                   IsBoundToCurrentMachine();
        }

        /// <summary>
        /// No stored validation time means no grace. The window end is inclusive: exactly 30
        /// minutes after validation still counts.
        /// </summary>
        private static bool IsOfflineGraceAvailable()
        {
            DateTime lastValidationUtc;
            if (!TryGetLastLicenseValidationUtc(out lastValidationUtc))
            {
                return false;
            }

            return DateTime.UtcNow <= lastValidationUtc.AddMinutes(OfflineLicenseGraceMinutes);
        }

        /// <summary>
        /// Parses the stored "O" string, keeping its kind, and converts it to UTC. On failure it
        /// returns false with MinValue.
        /// </summary>
        private static bool TryGetLastLicenseValidationUtc(out DateTime lastValidationUtc)
        {
            lastValidationUtc = DateTime.MinValue;
            DateTime parsed;
            if (!DateTime.TryParse(
                SettingsManager.Settings.LastLicenseValidationUtc,
                null,
                DateTimeStyles.RoundtripKind,
                out parsed))
            {
                return false;
            }

            lastValidationUtc = parsed.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Diagnostic text showing the last validation and the end of the grace window, both in
        /// UTC.
        /// </summary>
        private static string GetOfflineGraceStatusText()
        {
            DateTime lastValidationUtc;
            if (!TryGetLastLicenseValidationUtc(out lastValidationUtc))
            {
                return "lastValidationUtc=missing";
            }

            return
                "lastValidationUtc=" + lastValidationUtc.ToString("O") +
                " | graceUntilUtc=" + lastValidationUtc.AddMinutes(OfflineLicenseGraceMinutes).ToString("O");
        }

        /// <summary>
        /// Trimmed, then cut to the first 8 characters followed by "..." for logs. Values of 8
        /// characters or fewer are returned whole.
        /// </summary>
        private static string MaskFingerprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Trim();
            if (value.Length <= 8)
            {
                return value;
            }

            return value.Substring(0, 8) + "...";
        }

        /// <summary>
        /// Only transport errors set the block, and keyless machines bound here are exempt. The
        /// message is the fallback text, followed by the server text on a new line when there is
        /// any.
        /// </summary>
        private static void MarkServerUnavailableIfTransportError(
            RemoteLicenseService.LicenseOperationResult result,
            string fallbackMessage)
        {
            if (result == null || !result.TransportError)
            {
                return;
            }

            if (ShouldSuppressDemoStartupBlockOnTransportError())
            {
                LicenseDiagnostics.Write("startup block suppressed for demo | remaining=" + RemainingLaunches);
                return;
            }

            ServerUnavailableOnStartup = true;
            StartupBlockMessage = string.IsNullOrWhiteSpace(result.Message)
                ? fallbackMessage
                : fallbackMessage + Environment.NewLine + result.Message;
            LicenseDiagnostics.Write("startup blocked | " + StartupBlockMessage.Replace(Environment.NewLine, " "));
        }
    }
}
