/*
 * Shows a fixed-size dark About dialog with the current version, a notice comparing it to a newer
 * release, and about text downloaded from a remote server. The constructor builds the controls
 * first, because the version labels and the text box must exist before they are filled. It then
 * fills the version labels and starts the download without awaiting it. The download writes its
 * result, or an error message, into the text box on the UI thread.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace MibeFen
{
    public class AboutForm : Form
    {
        private TextBox txtAbout;
        private Label lblCurrentVersion;
        private Label lblLatestVersion;
        private Button btnClose;

        public AboutForm(string currentVersionString, Version latestVersion)
        {
            SetupUI();
            LoadVersionInfo(currentVersionString, latestVersion);
            // The task is discarded, so the form opens at once and the text box keeps its
            // placeholder until the download ends.
            _ = DownloadAboutTextAsync();
        }

        private void SetupUI()
        {
            Text = "About The NEAT Botfather";
            Size = new Size(500, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.Black;
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Docked to the top, so the labels and button below are placed at fixed coordinates
            // beneath its 260-pixel height.
            txtAbout = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Top,
                Height = 260,
                BackColor = ColorTranslator.FromHtml("#242424"),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Text = "Loading about information..."
            };
            Controls.Add(txtAbout);

            lblCurrentVersion = new Label
            {
                Location = new Point(10, 275),
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            Controls.Add(lblCurrentVersion);

            lblLatestVersion = new Label
            {
                Location = new Point(10, 305),
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Regular)
            };
            Controls.Add(lblLatestVersion);

            btnClose = new Button
            {
                Text = "Close",
                Location = new Point(380, 335),
                Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = ColorTranslator.FromHtml("#404040"),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = Color.Gray;
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
        }

        private void LoadVersionInfo(string currentVersionString, Version latestVersion)
        {
            // Throws if the string is not a parseable version.
            Version currentVersion = new Version(currentVersionString);
            int buildNumber = currentVersion.Revision >= 0 ? currentVersion.Revision : currentVersion.Build;
            // A missing build component gives -1, whose remainder is -1, so it is labelled STABLE.
            string versionType = buildNumber % 2 == 0 ? "[BETA]" : "[STABLE]";

            lblCurrentVersion.Text = $"Current Version: {currentVersionString} {versionType}";
            
            // Only a strictly newer release is shown as available; an equal or older one counts as
            // up to date.
            if (latestVersion > currentVersion)
            {
                lblLatestVersion.Text = $"Latest Version Available: {latestVersion}";
                lblLatestVersion.ForeColor = Color.Yellow;
            }
            else
            {
                lblLatestVersion.Text = "You are running the latest version.";
                lblLatestVersion.ForeColor = Color.LimeGreen;
            }
        }

        private async Task DownloadAboutTextAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // After 10 seconds the request fails and the catch block shows the error.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.Add("User-Agent", "MibeFen-Client/1.0");
                    string content = await client.GetStringAsync("https://updates.example/about-the-botfather.txt");
                    
                    // Invoke needs a live window handle, so if the form is closed or not yet shown
                    // when the response arrives, the result is dropped.
                    if (IsHandleCreated && !IsDisposed)
                    {
                        Invoke((MethodInvoker)(() =>
                        {
                            // The multiline TextBox breaks lines only on CR LF, so bare LF endings
                            // are converted.
                            txtAbout.Text = content.Replace("\n", "\r\n");
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    Invoke((MethodInvoker)(() =>
                    {
                        txtAbout.Text = "Failed to load about info.\r\nError: " + ex.Message;
                    }));
                }
            }
        }
    }
}
