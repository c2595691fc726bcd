using System;
using System.Drawing;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Licence dialog: plan and remaining launches, key, e-mail and code fields, one button per
    /// licence call and the message that call returns.
    /// </summary>
    public class LicenseForm : Form
    {
        private readonly Label lblPlan;
        private readonly TextBox txtKey;
        private readonly TextBox txtEmail;
        private readonly TextBox txtCode;
        private readonly Label lblMessage;

        public LicenseForm()
        {
            Text = "Лицензия";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 420);
            BackColor = Color.FromArgb(245, 247, 250);

            lblPlan = new Label { Location = new Point(16, 12), Size = new Size(348, 40) };
            Controls.Add(lblPlan);
            txtKey = AddField("Ключ лицензии", 60);
            txtEmail = AddField("Email", 110);
            txtCode = AddField("Код из письма", 160);

            // Activation has no out message, so success text or the stored activation error is
            // chosen here.
            AddButton("Активировать", 16, 214, (out string m) =>
            {
                bool ok = LicenseManager.TryActivate(txtKey.Text, txtEmail.Text);
                m = ok ? "Лицензия активирована." : LicenseManager.LastActivationError;
                return ok;
            });
            AddButton("Код смены ПК", 196, 214, (out string m) => LicenseManager.TryRequestRebind(txtKey.Text, txtEmail.Text, out m));
            // Confirming a PC change needs the key, the e-mail and the code. E-mail confirmation
            // below needs only the code.
            AddButton("Подтвердить смену ПК", 16, 252, (out string m) => LicenseManager.TryConfirmRebind(txtKey.Text, txtEmail.Text, txtCode.Text, out m));
            AddButton("Код на email", 196, 252, (out string m) => LicenseManager.TryRequestEmailVerification(out m));
            AddButton("Подтвердить email", 16, 290, (out string m) => LicenseManager.TryConfirmEmailVerification(txtCode.Text, out m));

            lblMessage = new Label { Location = new Point(16, 332), Size = new Size(348, 76), ForeColor = Color.FromArgb(70, 78, 92) };
            Controls.Add(lblMessage);

            // Fields are prefilled from saved settings. A null value shows as empty.
            txtKey.Text = SettingsManager.Settings.LicenseKey ?? "";
            txtEmail.Text = SettingsManager.Settings.LicenseOwnerEmail ?? "";
            RefreshPlan();
        }

        /// <summary>
        /// The out message lets one click handler show the result of any licence call.
        /// </summary>
        private delegate bool LicenseCall(out string message);

        private TextBox AddField(string caption, int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(16, top), Size = new Size(348, 18) });
            var box = new TextBox { Location = new Point(16, top + 20), Size = new Size(348, 24) };
            Controls.Add(box);
            return box;
        }

        private void AddButton(string text, int left, int top, LicenseCall call)
        {
            var button = new Button { Text = text, Location = new Point(left, top), Size = new Size(168, 32) };
            button.Click += (s, e) =>
            {
                UseWaitCursor = true;
                try
                {
                    // The bool result is not used. Only the message is shown.
                    call(out string message);
                    lblMessage.Text = message ?? "";
                }
                finally
                {
                    UseWaitCursor = false;
                }

                // Refreshed after every call, whatever its result.
                RefreshPlan();
            };
            Controls.Add(button);
        }

        private void RefreshPlan()
        {
            string text = "Тариф: " + LicenseManager.GetLicensePlanName() + Environment.NewLine
                          + "Осталось запусков: " + LicenseManager.RemainingLaunches;
            if (LicenseManager.IsEmailVerificationRequired())
                text += " | требуется подтверждение email";
            lblPlan.Text = text;
        }
    }
}
