using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MibeFen
{
    /// <summary>Asks for support; "Donate" opens the donation page in the browser and closes with OK.</summary>
    public class DonateForm : Form
    {
        private const string DonateUrl = "https://donations.example/donate";

        public DonateForm()
        {
            Text = "Support NEAT Botfather";
            Size = new Size(420, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;

            var lblText = new Label { Text = "The NEAT Botfather is built in spare time.\nIf it saves you time, please consider a donation.", Location = new Point(20, 20), Size = new Size(370, 50) };
            var btnDonate = new Button { Text = "Donate", Location = new Point(20, 100), Size = new Size(170, 35), BackColor = Color.SeaGreen, FlatStyle = FlatStyle.Flat };
            var btnLater = new Button { Text = "Not now", Location = new Point(220, 100), Size = new Size(170, 35), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            btnDonate.Click += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = DonateUrl, UseShellExecute = true });
                    DialogResult = DialogResult.OK;
                }
                catch (Exception)
                {
                    MessageBox.Show(this, "Unable to open the link automatically.\n\nPlease visit:\n" + DonateUrl, "Link Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.AddRange(new Control[] { lblText, btnDonate, btnLater });
            CancelButton = btnLater;
        }
    }
}
