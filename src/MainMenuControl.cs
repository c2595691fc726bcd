/*
 * Builds a transparent panel of six image buttons: five pick a mission type and one ends the
 * running flight. A pick click passes license checks and the tablet click guard, plays a click
 * sound, and hands the mission string to SelectMissionType, which normalizes, saves and logs it,
 * then repaints. Every repaint goes through UpdateMissionTypeInfo, which swaps each button's
 * on/off picture, sets its cursor and switches the finish button on or off from the shared
 * boarding and lock flags. Lock changes raised elsewhere reach the control through a static event
 * and also through a refresh each time it becomes visible.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    public class MainMenuControl : UserControl
    {
        private readonly PictureBox btnRegular;
        private readonly PictureBox btnCharter;
        private readonly PictureBox btnSanitary;
        private readonly PictureBox btnCargo;
        private readonly PictureBox btnFree;
        private readonly PictureBox btnFinishFlight;
        /// <summary>
        /// Mirrors the finish button's enabled state. Only SetFinishFlightButtonState sets it, and
        /// the finish click handler checks it, so a click that reaches the handler while the button
        /// is off does nothing.
        /// </summary>
        private bool _finishFlightActive;

        /// <summary>
        /// Names ending in OnForm are positions on the host form. InitializeLayout subtracts
        /// ControlTopOnForm from them to get positions inside this control, so they line up only
        /// while the control's top sits at 174 on the form.
        /// </summary>
        private const int ControlTopOnForm = 174;
        private const int RegularTopOnForm = ControlTopOnForm - 2;
        private const int ButtonSpacing = 8;
        private const int MenuButtonWidth = 250;
        private const int MenuButtonHeight = 55;
        /// <summary>
        /// The finish button has its own size and form top, separate from the evenly spaced
        /// five-button stack.
        /// </summary>
        private const int FinishFlightTopOnForm = 521;
        private const int FinishFlightWidth = 251;
        private const int FinishFlightHeight = 57;

        public MainMenuControl()
        {
            BackColor = Color.Transparent;

            // The buttons are created before InitializeLayout because layout writes their
            // Location. Each one is wired to its click handler at creation.
            btnRegular = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnRegular_Click);
            btnCharter = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnCharter_Click);
            btnSanitary = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnSanitary_Click);
            btnCargo = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnCargo_Click);
            btnFree = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnFree_Click);
            btnFinishFlight = CreateMenuButton(new Size(FinishFlightWidth, FinishFlightHeight), BtnFinishFlight_Click);

            InitializeLayout();

            Controls.Add(btnRegular);
            Controls.Add(btnCharter);
            Controls.Add(btnSanitary);
            Controls.Add(btnCargo);
            Controls.Add(btnFree);
            Controls.Add(btnFinishFlight);
            // The lock event may be raised off the UI thread; OnMissionTypeLockChanged marshals it
            // back. The first UpdateMissionTypeLockState call gives every button its picture,
            // since CreateMenuButton leaves them empty.
            ServiceTypeHelper.MissionTypeLockChanged += OnMissionTypeLockChanged;
            UpdateMissionTypeLockState();
        }

        /// <summary>
        /// Worked offsets: first = 172 - 174 = -2; second = -2 + 55 + 8 = 61; third = 124; fourth =
        /// 187; free = 250; finishFlight = 521 - 174 = 347.
        /// </summary>
        private void InitializeLayout()
        {
            // The five menu buttons share left edge 26; the finish button sits at 25.
            const int x = 26;
            const int first = RegularTopOnForm - ControlTopOnForm;
            const int second = first + MenuButtonHeight + ButtonSpacing;
            const int third = second + MenuButtonHeight + ButtonSpacing;
            const int fourth = third + MenuButtonHeight + ButtonSpacing;
            const int free = fourth + MenuButtonHeight + ButtonSpacing;
            const int finishFlight = FinishFlightTopOnForm - ControlTopOnForm;

            btnRegular.Location = new Point(x, first);
            btnCharter.Location = new Point(x, second);
            btnSanitary.Location = new Point(x, third);
            btnCargo.Location = new Point(x, fourth);
            btnFree.Location = new Point(x, free);
            btnFinishFlight.Location = new Point(25, finishFlight);
        }

        /// <summary>
        /// Makes a hand-cursor picture with no image yet; SetButtonImage fills it on each repaint.
        /// StretchImage scales whatever PNG is loaded to the given size.
        /// </summary>
        private static PictureBox CreateMenuButton(Size size, EventHandler clickHandler)
        {
            var picture = new PictureBox
            {
                Size = size,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Cursor = Cursors.Hand
            };

            picture.Click += clickHandler;
            return picture;
        }

        /// <summary>
        /// Order matters here. The development and license checks run before the click guard, so a
        /// blocked pick shows its message box without calling the guard. Only clicks the guard
        /// accepts play the sound and change the mission.
        /// </summary>
        private void BtnRegular_Click(object sender, EventArgs e)
        {
            if (IsMissionTypeInDevelopment("Перевозка пассажиров"))
            {
                ShowMissionInDevelopmentMessage();
                return;
            }

            if (IsMissionTypeDisabled("Перевозка пассажиров"))
            {
                ShowPremiumRequiredMessage();
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Перевозка пассажиров");
        }

        /// <summary>
        /// The VIP and free-flight picks have no license check and go straight to the click guard.
        /// </summary>
        private void BtnCharter_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("VIP перевозка");
        }

        /// <summary>
        /// Uses the same order as the passenger pick, without the in-development test.
        /// </summary>
        private void BtnSanitary_Click(object sender, EventArgs e)
        {
            if (IsMissionTypeDisabled("Медицинский рейс"))
            {
                ShowPremiumRequiredMessage();
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Медицинский рейс");
        }

        private void BtnCargo_Click(object sender, EventArgs e)
        {
            if (IsMissionTypeDisabled("Перевозка грузов"))
            {
                ShowPremiumRequiredMessage();
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Перевозка грузов");
        }


        private void BtnFree_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Свободный полёт");
        }

        /// <summary>
        /// Ignores picks while the mission type is locked, but the click sound has already played
        /// by then. Example: during a locked flight, clicking a licensed Cargo button plays
        /// Blum.wav and leaves the settings unchanged.
        /// </summary>
        private void SelectMissionType(string missionType)
        {
            if (ServiceTypeHelper.IsMissionTypeLocked)
            {
                return;
            }

            // The normalized spelling is stored, logged and later compared in
            // UpdateMissionTypeInfo, so the lit-button match uses the same form.
            string normalized = ServiceTypeHelper.NormalizeMissionType(missionType);
            SettingsManager.Settings.MissionType = normalized;
            SettingsManager.Save();
            // The snapshot records volume, mission type and the random-events flag ("1" or "0")
            // together, not only the value that changed.
            AppStateLogger.AppendSnapshot(
                "settings",
                new System.Collections.Generic.KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
                new System.Collections.Generic.KeyValuePair<string, string>("mission_type", normalized),
                new System.Collections.Generic.KeyValuePair<string, string>("random_events", SettingsManager.Settings.EnableRandomEvents ? "1" : "0"));
            // Repaints with locked set to false, because the lock was just checked and found
            // clear.
            UpdateMissionTypeInfo(normalized, false);
        }

        /// <summary>
        /// The click guard runs before the active check, so a click on an inactive finish button
        /// still goes through the guard.
        /// </summary>
        private void BtnFinishFlight_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            if (!_finishFlightActive)
            {
                return;
            }

            PlayButtonSound();

            // Teardown order is: cancel the systems check, stop the scenario audio tail, then
            // reset. Passing true makes ResetScenarioAndClosePanel skip its own start and closure
            // sounds, so the click sound is the only one heard.
            SystemsChecker.Cancel();
            AudioService.StopScenarioPlaybackTail(5000);
            Program.ResetScenarioAndClosePanel(true);

            // ResetScenarioAndClosePanel clears BoardingStarted and the lock, so this repaint
            // turns the finish button off and restores the pick cursors.
            UpdateMissionTypeLockState();
        }

        private void PlayButtonSound()
        {
            // A missing sound file is skipped without a message. Volume is stored as a percentage,
            // so 75 becomes 0.75f. The value 20 is passed to AudioService unchanged.
            string file = AppAssetService.GetSoundPath("Blum.wav");
            if (File.Exists(file))
            {
                AudioService.PlayAsync(file, SettingsManager.Settings.Volume / 100f, 20);
            }
        }

        private void PlayFinishFlightSound()
        {
            string file = AppAssetService.GetSoundPath("STB.mp3");
            if (File.Exists(file))
            {
                AudioService.PlayAsync(file, SettingsManager.Settings.Volume / 100f, 80);
            }
        }

        /// <summary>
        /// Keeps the flag, Enabled, cursor and picture in step. BringToFront keeps the finish
        /// button drawn above its siblings.
        /// </summary>
        private void SetFinishFlightButtonState(bool active)
        {
            _finishFlightActive = active;
            btnFinishFlight.Enabled = active;
            btnFinishFlight.Cursor = active ? Cursors.Hand : Cursors.Default;
            SetButtonImage(btnFinishFlight, active ? "FinishFlight.png" : "FinishFlightOff.png");
            btnFinishFlight.BringToFront();
        }

        /// <summary>
        /// Detaches the old image before loading the new one. If the load throws, the button is
        /// left blank instead of holding an image that is about to be disposed. The old image is
        /// disposed only after the button no longer refers to it.
        /// </summary>
        private void SetButtonImage(PictureBox button, string fileName)
        {
            Image previous = button.Image;
            button.Image = null;

            try
            {
                button.Image = AppAssetService.LoadPngImage(fileName);
            }
            catch
            {
            }

            previous?.Dispose();
        }

        /// <summary>
        /// The lock event can arrive on any thread. Calls from other threads are queued with
        /// BeginInvoke so the button updates run on the control's own thread. A disposed control is
        /// left alone.
        /// </summary>
        private void OnMissionTypeLockChanged()
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateMissionTypeLockState));
                return;
            }

            UpdateMissionTypeLockState();
        }

        /// <summary>
        /// Falls back to the VIP mission when the stored type normalizes to blank. Example: an
        /// empty MissionType shows the charter button lit.
        /// </summary>
        private void UpdateMissionTypeLockState()
        {
            string current = ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType);
            if (string.IsNullOrWhiteSpace(current))
            {
                current = "VIP перевозка";
            }

            UpdateMissionTypeInfo(current, ServiceTypeHelper.IsMissionTypeLocked);
        }

        /// <summary>
        /// Refreshing on show picks up lock or license changes made while the menu was hidden.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible && !IsDisposed)
            {
                UpdateMissionTypeLockState();
            }
        }

        // -------- helpers --------

        private void UpdateMissionTypeInfo(string current, bool locked)
        {
            // The finish button follows launchUiLocked, which also counts Program.BoardingStarted,
            // while the pick cursors follow only the locked argument. So once boarding starts
            // without a lock, the picks keep the hand cursor and the finish button turns on.
            string normalizedCurrent = ServiceTypeHelper.NormalizeMissionType(current);
            bool launchUiLocked = Program.BoardingStarted || ServiceTypeHelper.IsMissionTypeLocked;
            bool regularDisabled = IsMissionTypeDisabled("Перевозка пассажиров");
            bool sanitaryDisabled = IsMissionTypeDisabled("Медицинский рейс");
            bool cargoDisabled = IsMissionTypeDisabled("Перевозка грузов");
            bool regularInDevelopment = IsMissionTypeInDevelopment("Перевозка пассажиров");
            bool cargoInDevelopment = IsMissionTypeInDevelopment("Перевозка грузов");

            // A button is lit only when it is the current mission and, for licensed types, still
            // allowed. Example: if the current mission is Cargo but the license no longer allows
            // it, cargoOFF.png is shown and no button is lit.
            SetButtonImage(btnRegular, !regularDisabled && !regularInDevelopment && normalizedCurrent == "Перевозка пассажиров" ? "regular.png" : "regularOFF.png");
            SetButtonImage(btnCharter, normalizedCurrent == "VIP перевозка" ? "charter.png" : "charterOFF.png");
            SetButtonImage(btnSanitary, !sanitaryDisabled && normalizedCurrent == "Медицинский рейс" ? "sanitary.png" : "sanitaryOFF.png");
            SetButtonImage(btnCargo, !cargoDisabled && !cargoInDevelopment && normalizedCurrent == "Перевозка грузов" ? "cargo.png" : "cargoOFF.png");
            SetButtonImage(btnFree, normalizedCurrent == "Свободный полёт" ? "free.png" : "freeOFF.png");

            // The cursor is only a visual hint. Each click handler repeats its own checks and
            // never reads the cursor.
            btnRegular.Cursor = locked || regularDisabled || regularInDevelopment ? Cursors.Default : Cursors.Hand;
            btnCharter.Cursor = locked ? Cursors.Default : Cursors.Hand;
            btnSanitary.Cursor = locked || sanitaryDisabled ? Cursors.Default : Cursors.Hand;
            btnCargo.Cursor = locked || cargoDisabled || cargoInDevelopment ? Cursors.Default : Cursors.Hand;
            btnFree.Cursor = locked ? Cursors.Default : Cursors.Hand;
            SetFinishFlightButtonState(launchUiLocked);
        }

        /// <summary>
        /// A type counts as disabled whenever LicenseManager does not allow it. This control never
        /// asks about charter or free flight.
        /// </summary>
        private static bool IsMissionTypeDisabled(string missionType)
        {
            return !LicenseManager.IsMissionAllowed(missionType);
        }

        private static bool IsMissionTypeInDevelopment(string missionType)
        {
            return false;
        }

        private static void ShowMissionInDevelopmentMessage()
        {
            MessageBox.Show(
                "Этот сценарий пока в разработке.",
                "Сценарий недоступен",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static void ShowPremiumRequiredMessage()
        {
            MessageBox.Show(
                "Этот сценарий доступен в Рейс Плюс Premium.",
                "Требуется Premium",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
