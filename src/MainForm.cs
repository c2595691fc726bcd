/*
 * Builds the tablet's main window and wires its pages, picture buttons and simulator polling
 * together. Four bordered picture boxes over the artwork switch between the menu, telemetry and
 * settings pages or start a scenario, and all of them pass through one shared click cooldown. A
 * one-second timer starts only once the window is shown. While the simulator connection is open,
 * the timer pumps its messages; while it is closed, the timer retries opening it. Aircraft data
 * then flows to the telemetry page and the phase manager, and phase changes come back to repaint
 * the telemetry. Starting a scenario runs the licence checks first, and only then locks the
 * mission type, resets phases and opens the floating panel.
 */
using System;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Rate-limits clicks on the tablet's picture buttons for the whole process. One timestamp is
    /// shared by every button, so an accepted click on any button blocks all of them for the
    /// cooldown.
    /// </summary>
    internal static class UiClickGuard
    {
        private static readonly object _sync = new();
        /// <summary>
        /// Starts at MinValue, so the very first click is always far past the cooldown and
        /// accepted.
        /// </summary>
        private static DateTime _lastTabletClickUtc = DateTime.MinValue;
        private const int TabletClickCooldownMs = 900;

        public static bool TryAcceptTabletClick()
        {
            var now = DateTime.UtcNow;
            // The lock makes the check and the timestamp update one step, so two racing clicks
            // cannot both be accepted.
            lock (_sync)
            {
                // Rejected clicks leave the timestamp untouched, so the window runs from the last
                // accepted click: accepted at 0 ms, refused at 500 ms, accepted again at 950 ms.
                if ((now - _lastTabletClickUtc).TotalMilliseconds < TabletClickCooldownMs)
                    return false;

                _lastTabletClickUtc = now;
                return true;
            }
        }
    }

    /// <summary>
    /// Status dialog with an endless marquee bar. With ControlBox off it has no close button, so it
    /// stays up until code closes it.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;

        public UpdateProgressForm()
        {
            Text = "Обновление";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ControlBox = false;
            ClientSize = new Size(420, 150);
            BackColor = Color.FromArgb(245, 247, 250);

            _titleLabel = new Label
            {
                AutoSize = false,
                Location = new Point(22, 18),
                Size = new Size(376, 26),
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 37, 48),
                Text = "Готовим обновление программы"
            };

            _statusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(22, 56),
                Size = new Size(376, 38),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(70, 78, 92),
                Text = "Проверяем и загружаем новую версию..."
            };

            _progressBar = new ProgressBar
            {
                Location = new Point(22, 106),
                Size = new Size(376, 18),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28
            };

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues itself through BeginInvoke
        /// and returns at once; once the form is disposed, calls are dropped. Null text clears the
        /// label.
        /// </summary>
        public void UpdateStatus(string text)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(UpdateStatus), text);
                return;
            }

            _statusLabel.Text = text ?? "";
        }
    }

    /// <summary>
    /// The tablet window: artwork, the menu, telemetry and settings pages, the picture buttons
    /// that switch them and start the scenario, and the simulator feed.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Number of ticks skipped between attempts to open the simulator connection; SimTimer_Tick
        /// shows the resulting period.
        /// </summary>
        private const int SimRetryTicks = 5;

        private readonly TelemetryControl _telemetry;
        private readonly MainMenuControl _menu;
        private readonly SettingsControl _settings;
        private readonly RealSimConnect _sim = new RealSimConnect();
        private readonly System.Windows.Forms.Timer _simTimer;
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// The scenario's floating panel. It is created on the first successful start and reused
        /// while it is still open.
        /// </summary>
        private FloatingPanel? _panel;
        private int _ticksUntilRetry;
        /// <summary>
        /// Title and ATC model of the last seen aircraft, joined with a bar. Empty means no
        /// aircraft yet, which forces a profile lookup on the next data.
        /// </summary>
        private string _aircraftKey = "";

        public MainForm()
        {
            Text = "Рейс Плюс";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(333, 640);
            BackgroundImage = AppAssetService.LoadPngImage("Titl1.png");
            BackgroundImageLayout = ImageLayout.None;
            Icon = AppAssetService.LoadIcon("app.ico") ?? Icon;

            // The telemetry page sits at (8, 137). TelemetryControl's FormOffsetX and FormOffsetY
            // must match this, so that its copy of the artwork lines up with the form background.
            _telemetry = new TelemetryControl { Location = new Point(8, 137) };
            _menu = new MainMenuControl { Location = new Point(0, 174), Size = new Size(333, 404) };
            // (333 - 302) / 2 = 15, the left offset that centres a 302-pixel-wide page in the
            // 333-pixel client area.
            _settings = new SettingsControl { Location = new Point((333 - 302) / 2, 137) };
            _settings.LicenseRequested += () =>
            {
                using (var licenseForm = new LicenseForm())
                    licenseForm.ShowDialog(this);
            };
            Controls.Add(_telemetry);
            Controls.Add(_menu);
            Controls.Add(_settings);

            // Buttons are 70 px wide and sit 78 px apart, leaving an 8 px gap: x = 14, 92, 170,
            // 248, with the last one ending at 318.
            AddPageButton("btnMenu", "Меню", 14, () => ShowPage(_menu));
            AddPageButton("btnTelemetry", "Телеметрия", 92, () => ShowPage(_telemetry));
            AddPageButton("btnSettings", "Настройки", 170, () => ShowPage(_settings));
            AddPageButton("btnStart", "Начать сценарий", 248, StartScenario);
            ShowPage(_menu);

            // PhaseManager may be null; every use of it in this form goes through a null check.
            if (Program.PhaseManager != null)
                Program.PhaseManager.PhaseChanged += OnPhaseChanged;

            _sim.DataReceived += OnAircraftData;
            _sim.Disconnected += OnSimDisconnected;
            // The timer is created here but started only in OnShown, because opening the
            // connection passes the window Handle.
            _simTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _simTimer.Tick += SimTimer_Tick;

            // Loads the newest flight plan at construction, so the route fields are filled before
            // any scenario starts.
            LoadFlightPlan();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs after the window is visible, so the startup notice and the update check have a
            // shown owner; simulator polling starts last.
            Program.ShowPendingStartupNotice(this);
            UpdateService.TryCheckForUpdates(this);
            _simTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _simTimer.Stop();
            // The timer is stopped before the connection is disposed, so no tick reaches a
            // disposed connection.
            _sim.Dispose();
            // The phase manager lives outside this form. Unsubscribing stops it from holding and
            // calling into the closed window.
            if (Program.PhaseManager != null)
                Program.PhaseManager.PhaseChanged -= OnPhaseChanged;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// After a reset the window shows the idle state again: phase Preflight, start possible.
        /// </summary>
        public void RefreshScenarioUiState()
        {
            // Dropping the panel reference means the next successful start creates a new
            // FloatingPanel instead of reusing one.
            _panel = null;
            _telemetry.UpdatePhase(Program.PhaseManager?.CurrentPhase ?? FlightPhaseType.Preflight);
            ShowPage(_menu);
        }

        /// <summary>
        /// The scenario start behind the licence check. Returns false with the refusal message, or
        /// when a scenario is already running (message empty).
        /// </summary>
        internal bool TryStartScenario(out string message)
        {
            message = "";
            // A locked mission type means a scenario is already running. This case returns false
            // with an empty message, so StartScenario shows nothing.
            if (ServiceTypeHelper.IsMissionTypeLocked)
                return false;

            // All refusal checks come before any state change. A refused start therefore leaves
            // the mission type, phase and flight plan as they were.
            if (!LicenseManager.IsMissionAllowed(SettingsManager.Settings.MissionType))
            {
                message = "Этот сценарий доступен в Рейс Плюс Premium.";
                return false;
            }

            if (!LicenseManager.ValidateBeforeScenarioStart(out message))
                return false;

            // From here the start is committed. The mission type is normalised and locked, and the
            // phases are reset before the plan is reloaded, so the phase manager receives the plan
            // after its reset.
            Program.ActiveMissionType = ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType);
            ServiceTypeHelper.SetMissionTypeLocked(true);
            Program.FlightCycleArmed = true;
            Program.PhaseManager?.ResetToPreflight();
            LoadFlightPlan();
            Program.PlayScenarioSignal();

            // The panel opens 8 px right of the main window, aligned with its top, and is owned by
            // it.
            if (_panel == null || _panel.IsDisposed)
            {
                _panel = new FloatingPanel();
                _panel.Location = new Point(Right + 8, Top);
                _panel.Show(this);
            }

            return true;
        }

        private void StartScenario()
        {
            // Only a non-blank message is shown, so the silent already-running refusal produces no
            // dialog.
            if (!TryStartScenario(out string message) && !string.IsNullOrWhiteSpace(message))
                MessageBox.Show(this, message, "Сценарий не запущен", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Adds a bordered transparent picture box at y = 80 with a tooltip hint. Its clicks reach
        /// onClick only when the shared cooldown accepts them.
        /// </summary>
        private void AddPageButton(string name, string hint, int left, Action onClick)
        {
            var button = new PictureBox
            {
                Name = name,
                Location = new Point(left, 80),
                Size = new Size(70, 44),
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand
            };
            button.Click += (s, e) =>
            {
                if (UiClickGuard.TryAcceptTabletClick())
                    onClick();
            };
            _toolTip.SetToolTip(button, hint);
            Controls.Add(button);
        }

        private void ShowPage(Control page)
        {
            // Exactly one of the three pages is visible afterwards; passing any other control
            // hides all three.
            _menu.Visible = page == _menu;
            _telemetry.Visible = page == _telemetry;
            _settings.Visible = page == _settings;
        }

        private void LoadFlightPlan()
        {
            // The success flag is ignored. Whatever plan the loader outputs goes to both the
            // telemetry page and the phase manager.
            FlightPlanLoader.TryLoadNewest(SettingsManager.Settings.FlightPlanFolder, out FlightPlanData plan);
            _telemetry.UpdateFlightPlan(plan);
            Program.PhaseManager?.SetFlightPlan(plan);
        }

        private void SimTimer_Tick(object? sender, EventArgs e)
        {
            // While the connection is open, each one-second tick pumps pending messages once and
            // skips the retry logic.
            if (_sim.IsOpen)
            {
                _sim.ReceiveMessage();
                return;
            }

            // While closed, opening is retried every few seconds.
            if (_ticksUntilRetry-- > 0)
                return;

            // The post-decrement tests the old value. After a retry sets 5, the next ticks see 5,
            // 4, 3, 2, 1 and return, and the sixth sees 0, so opening is attempted about every 6
            // seconds. The counter starts at 0, so the first closed tick tries at once.
            _ticksUntilRetry = SimRetryTicks;
            _sim.TryOpen(Handle);
        }

        private void OnAircraftData(AircraftData data)
        {
            // A null title or model counts as empty. The speed profile is resolved only when this
            // key changes, not on every data update.
            string key = (data.Title ?? "") + "|" + (data.AtcModel ?? "");
            if (key != _aircraftKey)
            {
                _aircraftKey = key;
                AircraftSpeedProfileManager.ResolveForCurrentAircraft(data);
            }

            _telemetry.UpdateData(data);
            Program.PhaseManager?.Update(data);
        }

        private void OnSimDisconnected()
        {
            // Clearing the key makes the first data after reconnecting resolve the profile again,
            // even for the same aircraft.
            _aircraftKey = "";
            AircraftSpeedProfileManager.Clear();
            _telemetry.ResetDisplay();
        }

        private void OnPhaseChanged(FlightPhaseType phase)
        {
            if (IsDisposed)
                return;

            // Phase changes may arrive off the UI thread; BeginInvoke queues the telemetry update
            // there without waiting.
            if (InvokeRequired)
                BeginInvoke(new Action<FlightPhaseType>(_telemetry.UpdatePhase), phase);
            else
                _telemetry.UpdatePhase(phase);
        }
    }
}
