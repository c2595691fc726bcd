using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Scenario panel: boarding, systems check, SERV (medical prompt), coffee for VIP missions and
    /// close. Owns the VIP, medical and coffee managers and runs them with the flight phases.
    /// </summary>
    public class FloatingPanel : Form
    {
        private readonly Button btnBoarding;
        private readonly Button btnSystemsCheck;
        private readonly Button btnServ;
        private readonly Button btnCoffee;
        private readonly Timer _servBlinkTimer;
        private readonly VipEventManager _vipEvents = new VipEventManager();
        private readonly MedicalEventManager _medicalEvents = new MedicalEventManager();
        private readonly CoffeeThoughtManager _coffee = new CoffeeThoughtManager();
        private bool _servBlinking;

        public FloatingPanel()
        {
            Text = "Сценарий";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // The scenario ends only through Close, which resets it.
            ControlBox = false;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(180, 236);
            BackColor = Color.FromArgb(245, 247, 250);

            btnBoarding = AddButton("Посадка", 8, BtnBoarding_Click);
            btnSystemsCheck = AddButton("Проверка систем", 52, BtnSystemsCheck_Click);
            btnServ = AddButton("SERV", 96, BtnServ_Click);
            btnCoffee = AddButton("Кофе", 140, BtnCoffee_Click);
            AddButton("Закрыть", 192, BtnClose_Click);
            // Coffee is offered only for VIP service and is rechecked on every reset.
            btnCoffee.Visible = ServiceTypeHelper.IsVipActive();

            _servBlinkTimer = new Timer { Interval = 400 };
            // Toggles every 400 ms, so one full blink takes 800 ms.
            _servBlinkTimer.Tick += (s, e) =>
                btnServ.BackColor = btnServ.BackColor == Color.OrangeRed ? SystemColors.Control : Color.OrangeRed;

            // Subscribed only if the phase manager exists when the panel is built. OnFormClosed
            // unsubscribes.
            if (Program.PhaseManager != null)
                Program.PhaseManager.PhaseChanged += OnPhaseChanged;
        }

        public bool IsServBlinking => _servBlinking;

        public void StartServBlinkingForMedicalEvent()
        {
            _servBlinking = true;
            _servBlinkTimer.Start();
        }

        /// <summary>
        /// Back to the pre-boarding state. With resetCycle the event managers and the phase engine
        /// are made ready for a new flight cycle.
        /// </summary>
        public void ResetScenarioUi(bool resetCycle)
        {
            StopServBlinking();
            btnBoarding.Enabled = true;
            btnSystemsCheck.Enabled = true;
            btnCoffee.Visible = ServiceTypeHelper.IsVipActive();

            // Events stop before the phase reset. The Preflight change that follows, if any, is
            // ignored by OnPhaseChanged.
            if (resetCycle)
            {
                _vipEvents.Stop();
                _medicalEvents.ResetForNewCycle();
                Program.PhaseManager?.ResetToPreflight();
            }
        }

        private Button AddButton(string text, int top, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(10, top),
                Size = new Size(160, 36),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                UseVisualStyleBackColor = false,
                BackColor = SystemColors.Control
            };
            button.Click += onClick;
            Controls.Add(button);
            return button;
        }

        private void OnPhaseChanged(FlightPhaseType phase)
        {
            // The event can arrive from the sample thread after the form is gone, and BeginInvoke
            // on a disposed form would throw.
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                // Re-enters on the UI thread, where the disposal check runs again.
                BeginInvoke(new Action<FlightPhaseType>(OnPhaseChanged), phase);
                return;
            }

            // VIP and medical events run from Cruise until Landing, a reset or close.
            if (phase == FlightPhaseType.Cruise)
            {
                if (ServiceTypeHelper.IsVipActive())
                    _vipEvents.Start();
                if (ServiceTypeHelper.IsMedicalActive())
                    _medicalEvents.Start();
            }
            else if (phase == FlightPhaseType.Landing)
            {
                _vipEvents.Stop();
                _medicalEvents.Stop();
            }
        }

        private void BtnBoarding_Click(object sender, EventArgs e)
        {
            Program.OnUserClickedBoardingButton();
            // Arming after the boarding call means the phase engine starts acting on the next
            // sample.
            Program.FlightCycleArmed = true;
            btnBoarding.Enabled = false;
        }

        private void BtnSystemsCheck_Click(object sender, EventArgs e)
        {
            btnSystemsCheck.Enabled = false;
            // Falls back to a default sample when there is no phase manager.
            AircraftData data = Program.PhaseManager?.LastData ?? default;
            // onComplete runs on the checker's thread, so the button is re-enabled on the UI thread.
            SystemsChecker.PerformCheck(data, () =>
            {
                if (!IsDisposed)
                    BeginInvoke(new Action(() => btnSystemsCheck.Enabled = true));
            });
        }

        private void BtnServ_Click(object sender, EventArgs e)
        {
            // SERV acts only while a medical prompt is blinking.
            if (!_servBlinking)
                return;

            StopServBlinking();
            Program.DialogueManager?.PlaySound("EventMed1.ogg");
        }

        private void BtnCoffee_Click(object sender, EventArgs e)
        {
            // The volume setting is divided by 100, so 80 becomes 0.8. It is read on the UI thread
            // before the task starts.
            float volume = SettingsManager.Settings.Volume / 100f;
            BackgroundTaskRunner.Run("FloatingPanel", () =>
            {
                _coffee.PlayNextBlocking(volume);
                // Runs only after the blocking playback ends, so the VIP timer restarts from the
                // end of the coffee sound.
                _vipEvents.ResetTimerOnly();
            });
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Program.ResetScenarioAndClosePanel();
        }

        private void StopServBlinking()
        {
            _servBlinking = false;
            _servBlinkTimer.Stop();
            btnServ.BackColor = SystemColors.Control;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing stops a closed panel from receiving phase changes.
            if (Program.PhaseManager != null)
                Program.PhaseManager.PhaseChanged -= OnPhaseChanged;
            _servBlinkTimer.Stop();
            _vipEvents.Stop();
            _medicalEvents.Stop();
            base.OnFormClosed(e);
        }
    }
}
