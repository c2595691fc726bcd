/*
 * Builds a fixed-size settings panel whose sliders and picture-box buttons write straight into the
 * shared SettingsManager.Settings object, save it to disk and append a "settings" snapshot through
 * AppStateLogger. The constructor must call BuildUi before LoadFromSettings, because loading sets
 * slider values and button images on controls that only exist after building. Every button click
 * first passes UiClickGuard.TryAcceptTabletClick and then plays a click sound. The random-events
 * toggle and the main volume raise SettingsChanged, license handling goes out through
 * LicenseRequested, and ATC playback goes to ATCRadioService.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Панель настроек
    /// </summary>
    public class SettingsControl : UserControl
    {
        /// <summary>
        /// Main volume slider, clamped to 0–100 on load; the stored value also scales the click
        /// sound and the SystemsChecker clips.
        /// </summary>
        private VolumeSliderControl volumeSlider;
        /// <summary>
        /// ATC volume slider; its value is saved and also pushed live to ATCRadioService.
        /// </summary>
        private VolumeSliderControl atcVolumeSlider;
        /// <summary>
        /// Kept as a field so UpdateRandomEventsButtonState can swap its image to match
        /// EnableRandomEvents.
        /// </summary>
        private PictureBox btnRandomEvents;
        /// <summary>
        /// Its image follows ATCRadioService.IsPlaying, not any stored setting.
        /// </summary>
        private PictureBox btnAtcRadio;

        /// <summary>
        /// Raised only after the main volume or the random-events flag has been saved, so listeners
        /// read values that are already persisted.
        /// </summary>
        public event Action SettingsChanged;
        /// <summary>
        /// Raised on a license button click; this control does no license work itself.
        /// </summary>
        public event Action LicenseRequested;

        public SettingsControl()
        {
            // Size is set before BuildUi because centered controls take their X from Width, e.g.
            // (302 - 251) / 2 = 25.
            this.Size = new Size(302, 480);
            this.BackColor = Color.White;
            BuildUi();
            LoadFromSettings();
        }

        private void BuildUi()
        {
            volumeSlider = new VolumeSliderControl();
            volumeSlider.Location = new Point(20, 24);
            volumeSlider.Size = new Size(260, 36);
            // Each reported change saves the file at once. The snapshot repeats mission type and
            // random-events state next to the new volume.
            volumeSlider.ValueChanged += (s, e) =>
            {
                SettingsManager.Settings.Volume = volumeSlider.Value;
                SettingsManager.Save();
                AppStateLogger.AppendSnapshot("settings",
                    new System.Collections.Generic.KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
                    new System.Collections.Generic.KeyValuePair<string, string>("mission_type", ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType)),
                    new System.Collections.Generic.KeyValuePair<string, string>("random_events", SettingsManager.Settings.EnableRandomEvents ? "1" : "0"));
                SettingsChanged?.Invoke();
            };
            this.Controls.Add(volumeSlider);

            btnRandomEvents = new PictureBox();
            btnRandomEvents.Size = new Size(251, 39);
            // Placed 10 px under the slider; the controls after it take their Y from the previous
            // control's Bottom, so reordering them shifts the whole stack.
            btnRandomEvents.Location = new Point((Width - btnRandomEvents.Width) / 2, volumeSlider.Bottom + 10);
            btnRandomEvents.SizeMode = PictureBoxSizeMode.Zoom;
            btnRandomEvents.BackColor = Color.Transparent;
            btnRandomEvents.Cursor = Cursors.Hand;
            // No image is set here; LoadFromSettings supplies it after construction.
            btnRandomEvents.Click += (s, e) =>
            {
                if (!UiClickGuard.TryAcceptTabletClick()) return;

                PlayButtonSound();
                // The flag is flipped in memory first, then saved and logged, then the image is
                // refreshed from the flipped value.
                SettingsManager.Settings.EnableRandomEvents = !SettingsManager.Settings.EnableRandomEvents;
                SaveSettingsState();
                UpdateRandomEventsButtonState();
            };
            this.Controls.Add(btnRandomEvents);

            var lblFlightPlan = new Label
            {
                Text = "Выбрать папку с планами полётов:",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 80, 60),
                AutoSize = false,
                Size = new Size(251, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblFlightPlan.Location = new Point((Width - lblFlightPlan.Width) / 2, btnRandomEvents.Bottom + 15);
            this.Controls.Add(lblFlightPlan);

            var btnFlightPlan = new PictureBox();
            btnFlightPlan.Name = "btnSelectFlightPlanFolder";
            btnFlightPlan.Size = new Size(251, 39);
            btnFlightPlan.Location = new Point((Width - btnFlightPlan.Width) / 2, lblFlightPlan.Bottom + 5);
            btnFlightPlan.SizeMode = PictureBoxSizeMode.Zoom;
            btnFlightPlan.BackColor = Color.Transparent;
            btnFlightPlan.Cursor = Cursors.Hand;
            btnFlightPlan.Image = AppAssetService.LoadPngImage("direct.png");
            btnFlightPlan.Click += (s, e) =>
            {
                if (!UiClickGuard.TryAcceptTabletClick()) return;

                PlayButtonSound();
                SelectFlightPlanFolder();
            };
            this.Controls.Add(btnFlightPlan);

            var btnLicense = new PictureBox();
            btnLicense.Name = "btnLicense";
            btnLicense.Size = new Size(251, 39);
            btnLicense.Location = new Point((Width - btnLicense.Width) / 2, btnFlightPlan.Bottom + 10);
            btnLicense.SizeMode = PictureBoxSizeMode.Zoom;
            btnLicense.BackColor = Color.Transparent;
            btnLicense.Cursor = Cursors.Hand;
            btnLicense.Image = AppAssetService.LoadPngImage("license.png");
            btnLicense.Click += (s, e) =>
            {
                if (!UiClickGuard.TryAcceptTabletClick()) return;

                PlayButtonSound();
                LicenseRequested?.Invoke();
            };
            this.Controls.Add(btnLicense);

            var lblAtcVolume = new Label
            {
                Text = "Трансляция - тест",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 80, 60),
                AutoSize = false,
                Size = new Size(251, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblAtcVolume.Location = new Point((Width - lblAtcVolume.Width) / 2, btnLicense.Bottom + 22);
            this.Controls.Add(lblAtcVolume);

            atcVolumeSlider = new VolumeSliderControl();
            atcVolumeSlider.Location = new Point(20, lblAtcVolume.Bottom + 5);
            atcVolumeSlider.Size = new Size(260, 36);
            // Unlike the main slider, this handler does not raise SettingsChanged, and its
            // snapshot holds only atc_volume.
            atcVolumeSlider.ValueChanged += (s, e) =>
            {
                SettingsManager.Settings.ATCVolume = atcVolumeSlider.Value;
                SettingsManager.Save();
                ATCRadioService.SetVolume(atcVolumeSlider.Value);
                AppStateLogger.AppendSnapshot("settings",
                    new System.Collections.Generic.KeyValuePair<string, string>("atc_volume", SettingsManager.Settings.ATCVolume.ToString()));
            };
            this.Controls.Add(atcVolumeSlider);

            btnAtcRadio = new PictureBox();
            btnAtcRadio.Name = "btnAtcRadio";
            btnAtcRadio.Size = new Size(77, 77);
            // Y is fixed at 348 instead of chained. As built, the ATC slider ends at 320 (24+36,
            // +10+39, +15+20, +5+39, +10+39, +22+20, +5+36), leaving 28 px, so taller or extra
            // controls above can overlap this button.
            btnAtcRadio.Location = new Point((Width - btnAtcRadio.Width) / 2, 348);
            btnAtcRadio.SizeMode = PictureBoxSizeMode.Zoom;
            btnAtcRadio.BackColor = Color.Transparent;
            btnAtcRadio.Cursor = Cursors.Hand;
            btnAtcRadio.Click += (s, e) =>
            {
                if (!UiClickGuard.TryAcceptTabletClick()) return;

                PlayButtonSound();
                // Toggle runs before the image refresh, so the image is chosen from the new
                // playing state.
                ATCRadioService.Toggle();
                UpdateAtcRadioButtonState();
            };
            this.Controls.Add(btnAtcRadio);
        }

        /// <summary>
        /// Accepts a folder only if it holds at least one .pln file directly inside it; subfolders
        /// are not searched. On cancel or a folder without matches the stored FlightPlanFolder is
        /// left unchanged.
        /// </summary>
        private void SelectFlightPlanFolder()
        {
            using (var folderBrowser = new FolderBrowserDialog())
            {
                folderBrowser.Description = "Выберите папку с планами полётов (PLN файлы)";
                folderBrowser.ShowNewFolderButton = false;

                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    string selectedPath = folderBrowser.SelectedPath;

                    // Проверяем, есть ли PLN файлы в выбранной папке
                    string[] plnFiles = Directory.GetFiles(selectedPath, "*.pln");

                    if (plnFiles.Length == 0)
                    {
                        MessageBox.Show(
                            "В выбранной папке не найдены файлы планов полётов (.pln).\n\nПожалуйста, выберите другую папку.",
                            "Файлы не найдены",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Сохраняем выбранную папку
                    SettingsManager.Settings.FlightPlanFolder = selectedPath;
                    // The count shown afterwards is the one found before saving; the folder is not
                    // scanned again.
                    SettingsManager.Save();
                    AppStateLogger.AppendSnapshot("settings",
                        new System.Collections.Generic.KeyValuePair<string, string>("flight_plan_folder", selectedPath));

                    MessageBox.Show(
                        $"Папка с планами полётов установлена:\n{selectedPath}\n\nНайдено PLN файлов: {plnFiles.Length}",
                        "Папка выбрана",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Stored volumes are clamped before they reach the sliders, e.g. a saved 150 shows as 100;
        /// the stored value itself is not rewritten here.
        /// </summary>
        private void LoadFromSettings()
        {
            var s = SettingsManager.Settings;
            volumeSlider.Value = Clamp(s.Volume, 0, 100);
            atcVolumeSlider.Value = Clamp(s.ATCVolume, 0, 100);

            UpdateRandomEventsButtonState();
            UpdateAtcRadioButtonState();
        }

        /// <summary>
        /// Persistence step for the random-events toggle; it writes the same three snapshot keys as
        /// the main volume handler and then notifies listeners.
        /// </summary>
        private void SaveSettingsState()
        {
            SettingsManager.Save();
            AppStateLogger.AppendSnapshot("settings",
                new System.Collections.Generic.KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
                new System.Collections.Generic.KeyValuePair<string, string>("mission_type", ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType)),
                new System.Collections.Generic.KeyValuePair<string, string>("random_events", SettingsManager.Settings.EnableRandomEvents ? "1" : "0"));
            SettingsChanged?.Invoke();
        }

        private void UpdateRandomEventsButtonState()
        {
            SetButtonImage(
                btnRandomEvents,
                SettingsManager.Settings.EnableRandomEvents ? "reventON.png" : "revent.png");
        }

        private void UpdateAtcRadioButtonState()
        {
            // The image shows the opposite of the current state: ATCoff.png while playing,
            // ATCon.png otherwise.
            SetButtonImage(btnAtcRadio, ATCRadioService.IsPlaying ? "ATCoff.png" : "ATCon.png");
        }

        /// <summary>
        /// Detaches the old image before loading the new one and disposes it only afterwards, so
        /// the control never holds a disposed bitmap. If loading throws, the exception is swallowed
        /// and the button is left with no image.
        /// </summary>
        private static void SetButtonImage(PictureBox button, string fileName)
        {
            if (button == null) return;

            var prev = button.Image;
            button.Image = null;
            try
            {
                button.Image = AppAssetService.LoadPngImage(fileName);
            }
            catch
            {
                // silent
            }

            prev?.Dispose();
        }

        private void PlayButtonSound()
        {
            string soundPath = AppAssetService.GetSoundPath("Blum.wav");
            // Plays only when the file exists, at the main volume scaled to 0–1, e.g. 75 becomes
            // 0.75f.
            if (File.Exists(soundPath))
                AudioService.PlayAsync(soundPath, SettingsManager.Settings.Volume / 100f, 20);
        }

        /// <summary>
        /// Returns min below the range, max above it, otherwise v; e.g. Clamp(-5, 0, 100) is 0 and
        /// Clamp(150, 0, 100) is 100.
        /// </summary>
        private int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
    }
}
