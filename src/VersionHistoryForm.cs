/*
 * Dialog that shows the changelog and lets the user check for updates and install one. The
 * constructor builds fixed-position controls. Clicking the action button asks the main form to run
 * its update check, then reads the version and changelog values that UpdateService exposes as
 * static state, so those values are read only after the awaited check finishes. If a newer build
 * is allowed, the action button is replaced by one or two install buttons that close the dialog
 * and start a download.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MibeFen.Services;

namespace MibeFen
{
    public class VersionHistoryForm : Form
    {
        private Button _btnAction;
        private TextBox _txtChangelog;
        private MainForm _mainForm;

        public VersionHistoryForm(string changelogText, MainForm mainForm)
        {
            _mainForm = mainForm;
            this.Text = "Version History";
            this.Size = new Size(600, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            Label lblVersionTitle = new Label { Text = "Current Version: " + System.Windows.Forms.Application.ProductVersion, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.White, Location = new Point(20, 20), AutoSize = true };
            this.Controls.Add(lblVersionTitle);

            // Changelog text is converted to CRLF because a multiline TextBox needs \r\n to break
            // lines. The second Replace undoes the doubled \r that the first creates on text
            // already using \r\n, so "a\r\nb" ends as "a\r\nb" again.
            _txtChangelog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.LightGray,
                Font = new Font("Consolas", 10),
                Location = new Point(20, 60),
                Size = new Size(540, 320),
                Text = string.IsNullOrEmpty(changelogText) ? "Loading changelog..." : changelogText.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"),
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(_txtChangelog);

            _btnAction = new Button
            {
                Text = "Check For Updates",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(20, 400),
                Size = new Size(540, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Gray,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnAction.FlatAppearance.BorderSize = 0;
            _btnAction.Click += BtnAction_Click;
            this.Controls.Add(_btnAction);

            // Once the dialog is shown, the caret is placed at the start with nothing selected and
            // focus moves to the button.
            this.Shown += (s, e) => { _txtChangelog.Select(0, 0); _btnAction.Focus(); };
        }

        private async void BtnAction_Click(object sender, EventArgs e)
        {
            _btnAction.Text = "Checking...";
            // The button is disabled while the check runs so a second click cannot start an
            // overlapping check. It is re-enabled only on the up-to-date path.
            _btnAction.Enabled = false;

            await _mainForm.CheckForUpdatesAsync(silentIfUpToDate: true);
            _txtChangelog.Text = string.IsNullOrEmpty(UpdateService.FetchedChangelog) ? "No changelog found." : UpdateService.FetchedChangelog.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
            
            // ProductVersion is parsed with Version, so it must be a dotted numeric string.
            Version currentAppVer = new Version(System.Windows.Forms.Application.ProductVersion);
            bool hasStableUpdate = UpdateService.LatestStableVersion > currentAppVer;
            // A beta counts only when it is ahead of the latest stable release and ahead of the
            // running version.
            bool hasBetaUpdate = UpdateService.LatestBetaVersion > currentAppVer && UpdateService.LatestBetaVersion > UpdateService.LatestStableVersion;
            bool allowBetas = SettingsManager.Load().EnableBetaUpdates;

            // The up-to-date message appears when there is no stable update and either there is no
            // beta update or betas are turned off. For example, running 2.0 with stable 2.0, beta
            // 2.1 and betas off counts as up to date.
            if (!hasStableUpdate && (!hasBetaUpdate || !allowBetas))
            {
                _btnAction.Text = "Check For Updates";
                _btnAction.Enabled = true;
                System.Windows.Forms.MessageBox.Show("You are running the latest version.", "Up to Date", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            _btnAction.Visible = false; // Hide "Check for updates" once we have updates to show!
            // With both buttons shown, each is 260 wide: stable spans x 20 to 280 and beta spans
            // 300 to 560, matching the 20 to 560 extent of the single 540-wide button.
            int btnWidth = (allowBetas && hasBetaUpdate) ? 260 : 540;

            if (hasStableUpdate)
            {
                Button btnInstallStable = new Button
                {
                    Text = $"Install Stable (v{UpdateService.LatestStableVersion})",
                    Size = new Size(btnWidth, 40),
                    Location = new Point(20, 400),
                    BackColor = Color.SeaGreen,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnInstallStable.FlatAppearance.BorderSize = 0;
                // The dialog closes first, then the download runs with this.Owner as the parent
                // window, or the main form when the dialog has no owner.
                btnInstallStable.Click += async (s, ev) => {
                    this.Close();
                    await UpdateService.DownloadUpdateAsync(UpdateService.LatestStableVersion.ToString(), this.Owner ?? _mainForm);
                };
                this.Controls.Add(btnInstallStable);
            }

            if (allowBetas && hasBetaUpdate)
            {
                // The beta button takes the right half when a stable button exists, otherwise the
                // full width in the same slot.
                Button btnInstallBeta = new Button
                {
                    Text = $"Install Beta (v{UpdateService.LatestBetaVersion})",
                    Size = new Size(hasStableUpdate ? 260 : 540, 40),
                    Location = new Point(hasStableUpdate ? 300 : 20, 400),
                    BackColor = Color.Orange,
                    ForeColor = Color.Black,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnInstallBeta.FlatAppearance.BorderSize = 0;
                btnInstallBeta.Click += async (s, ev) => {
                    this.Close();
                    await UpdateService.DownloadUpdateAsync(UpdateService.LatestBetaVersion.ToString(), this.Owner ?? _mainForm);
                };
                this.Controls.Add(btnInstallBeta);
            }
        }
    }
}
