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
    /// Rejects tablet clicks that arrive within 900 ms of the last accepted one. Shared across all
    /// callers.
    /// </summary>
    internal static class UiClickGuard
    {
        private static readonly object _sync = new();
        private static DateTime _lastTabletClickUtc = DateTime.MinValue;
        private const int TabletClickCooldownMs = 900;

        public static bool TryAcceptTabletClick()
        {
            var now = DateTime.UtcNow;
            // The lock makes the check and the update atomic when clicks arrive on different
            // threads.
            lock (_sync)
            {
                // Starting from MinValue means the first click is always accepted. Rejected clicks
                // do not move the window forward.
                if ((now - _lastTabletClickUtc).TotalMilliseconds < TabletClickCooldownMs)
                    return false;

                _lastTabletClickUtc = now;
                return true;
            }
        }
    }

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
            // With no control box the dialog has no close button, so the owner must close it.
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

        public void UpdateStatus(string text)
        {
            if (IsDisposed)
                return;

            // Calls from other threads are queued onto the UI thread without waiting. The status
            // is applied later, after another IsDisposed check.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(UpdateStatus), text);
                return;
            }

            // A null status clears the label.
            _statusLabel.Text = text ?? "";
        }
    }
}
