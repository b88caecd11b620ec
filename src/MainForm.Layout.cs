/*
 * Builds and wires the main form's layout, its bottom settings row, the account grid's columns and
 * several handlers for settings, menus, network setup and the monitor timer.
 * InitializeLayoutAndPanels places the form's panels in a three-by-three TableLayoutPanel and
 * hosts dgvProcesses in the center cell. CreateAndPlaceBottomPanelControls fills the bottom panel
 * with the executable-path and global-argument editors. Their Leave handlers write changes into
 * the shared _currentAppSettings object and persist the whole object through _dbManager.
 * MonitorTimer_Tick runs a monitoring cycle off the UI thread and restarts the timer only after
 * the UI refresh, so cycles never overlap.
 */
using System;
using System.Collections.Generic; // Added for List
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Clears the bottom panel and lays out two rows from a running currentY. Row one holds a
        /// label, the path box and the browse button; row two holds a label and the argument box.
        /// It then sizes the panel to fit. Each handler is removed before it is added, so calling
        /// this again does not fire a handler twice.
        /// </summary>
        private void CreateAndPlaceBottomPanelControls()
        {
            _panelBottom.Controls.Clear();

            // Example with the 23-pixel fallback height: row one's boxes sit at Y 10, row two's at
            // Y 41, and the panel ends up 79 pixels tall.
            int margin = 5;
            int currentY = margin;
            int leftStart = margin;
            int controlSpacingY = 5;
            int labelTextboxRowSpacing = 10;

            // A height of zero falls back to 23, so the label centering and the row step below
            // still get a usable value.
            int textBoxHeight = _txtDefaultExecutablePath.Height > 0 ? _txtDefaultExecutablePath.Height : 23;
            // Both text boxes start 135 pixels right of the left margin, at X 140. This leaves
            // room for the bold labels in the same column.
            int textboxHorizontalStart = leftStart + 135;
            Font boldFont = new Font(this.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);

            // ROW 1: Default Executable Path
            int rowSpacing = 5;
            int rowALabelX = leftStart;
            int rowATextBoxX = textboxHorizontalStart;

            _lblDefaultExecutablePath.Text = "Default Exec Path:";
            _lblDefaultExecutablePath.AutoSize = true;
            // Centers the label on the text box row and shifts it by labelTextboxRowSpacing.
            // Example: currentY 5, box height 23, label height 15 gives 5 + 10 + 4 = 19.
            _lblDefaultExecutablePath.Location = new Point(rowALabelX, currentY + labelTextboxRowSpacing + (textBoxHeight - _lblDefaultExecutablePath.Height) / 2);
            _lblDefaultExecutablePath.ForeColor = Color.White;
            _lblDefaultExecutablePath.Font = boldFont;
            _panelBottom.Controls.Add(_lblDefaultExecutablePath);

            // Wider path box to ensure long network paths fit
            _txtDefaultExecutablePath.Name = "txtDefaultExecutablePath";
            _txtDefaultExecutablePath.Width = 300;
            _txtDefaultExecutablePath.Location = new Point(rowATextBoxX, currentY + controlSpacingY);
            _txtDefaultExecutablePath.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Shows the saved path. The Leave handler compares against this same setting to decide
            // whether to save.
            _txtDefaultExecutablePath.Text = _currentAppSettings.DefaultExecutablePath;

            _txtDefaultExecutablePath.BackColor = Color.FromArgb(40, 40, 40);
            _txtDefaultExecutablePath.ForeColor = Color.LimeGreen;
            _txtDefaultExecutablePath.BorderStyle = BorderStyle.FixedSingle;

            // Removing the handler before adding it keeps exactly one subscription across repeated
            // layout passes.
            _txtDefaultExecutablePath.Leave -= TxtDefaultExecutablePath_Leave;
            _txtDefaultExecutablePath.Leave += TxtDefaultExecutablePath_Leave;
            _panelBottom.Controls.Add(_txtDefaultExecutablePath);

            // Browse button aligned directly after the wider box
            _btnBrowseDefaultExecutable.Name = "btnBrowseDefaultExecutable";
            _btnBrowseDefaultExecutable.Text = "Select Bot";
            _btnBrowseDefaultExecutable.AutoSize = false;
            _btnBrowseDefaultExecutable.Size = new Size(85, textBoxHeight + 2);
            // The button starts 5 pixels after the text box's right edge and shares its top. With
            // a 300-pixel box starting at 140, that puts it at X 445.
            _btnBrowseDefaultExecutable.Location = new Point(_txtDefaultExecutablePath.Right + rowSpacing, _txtDefaultExecutablePath.Top);
            _btnBrowseDefaultExecutable.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            _btnBrowseDefaultExecutable.Click -= BtnBrowseDefaultExecutable_Click;
            _btnBrowseDefaultExecutable.Click += BtnBrowseDefaultExecutable_Click;
            _btnBrowseDefaultExecutable.FlatStyle = FlatStyle.Flat;
            _btnBrowseDefaultExecutable.FlatAppearance.BorderColor = Color.Gray;
            _btnBrowseDefaultExecutable.ForeColor = Color.White;
            _btnBrowseDefaultExecutable.BackColor = Color.FromArgb(64, 64, 64);
            _panelBottom.Controls.Add(_btnBrowseDefaultExecutable);

            // Advances to row two. Example: 5 + 23 + 5 + 3 = 36.
            currentY += textBoxHeight +
            controlSpacingY + 3;

            // ROW 2: Global Additional Arguments
            _lblGlobalArgs.Text = "Global Args:";
            _lblGlobalArgs.AutoSize = true;
            // Same zero-height fallback as row one, applied to the argument box.
            int globalArgHeight = _txtGlobalArgs.Height > 0 ? _txtGlobalArgs.Height : 23;
            _lblGlobalArgs.Location = new Point(leftStart, currentY + labelTextboxRowSpacing + (globalArgHeight - _lblGlobalArgs.Height) / 2);
            _lblGlobalArgs.ForeColor = Color.White;
            _lblGlobalArgs.Font = boldFont;
            _panelBottom.Controls.Add(_lblGlobalArgs);

            _txtGlobalArgs.Name = "txtGlobalArgs";
            _txtGlobalArgs.Location = new Point(textboxHorizontalStart, currentY + controlSpacingY);

            // Max width limited to 800px so it doesn't expand too far right
            _txtGlobalArgs.Width = Math.Max(100, _panelBottom.ClientSize.Width - textboxHorizontalStart - margin);
            _txtGlobalArgs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtGlobalArgs.MaximumSize = new Size(800, _txtGlobalArgs.Height);

            // A null setting is shown as an empty box. TxtGlobalArgs_Leave turns an empty box back
            // into null, so the two compare equal and nothing is saved.
            string initialGlobalArgs = _currentAppSettings.GlobalAdditionalArguments ?? "";
            _txtGlobalArgs.Text = initialGlobalArgs;

            _txtGlobalArgs.BackColor = Color.FromArgb(40, 40, 40);
            _txtGlobalArgs.ForeColor = Color.LimeGreen;
            _txtGlobalArgs.BorderStyle = BorderStyle.FixedSingle;

            _txtGlobalArgs.Leave -= TxtGlobalArgs_Leave;
            _txtGlobalArgs.Leave += TxtGlobalArgs_Leave;
            _panelBottom.Controls.Add(_txtGlobalArgs);

            // Steps past whichever is taller, the box or its label. Example: 36 + 23 + 5 = 64.
            currentY += Math.Max(globalArgHeight, _lblGlobalArgs.Height) + controlSpacingY;

            // Adds the bottom margin plus 10 extra pixels. Example: 64 + 5 + 10 = 79.
            int finalPanelHeight = currentY + margin + 10;
            _panelBottom.Height = finalPanelHeight;
        }
        /// <summary>
        /// Rebuilds the form's main grid so it can run more than once. It first detaches every
        /// panel and the table from the form. It then clears the table's cells and styles before
        /// re-adding them, so repeated calls neither stack duplicates nor keep stale rows or
        /// columns.
        /// </summary>
        private void InitializeLayoutAndPanels()
        {
            Console.WriteLine("InitializeLayoutAndPanels: Setting up TableLayoutPanel structure.");

            // Remove any existing controls from Form if re-initializing
            this.Controls.Remove(_panelTop);
            this.Controls.Remove(_panelBottom);
            this.Controls.Remove(_panelLeft);
            this.Controls.Remove(_panelRight);
            this.Controls.Remove(_dgvContainerPanel);
            this.Controls.Remove(_mainTableLayoutPanel);

            // The table is created only on the first call; later calls reuse and reset the same
            // instance.
            if (_mainTableLayoutPanel == null)
            {
                _mainTableLayoutPanel = new TableLayoutPanel();
            }

            EnableDoubleBuffering(_mainTableLayoutPanel);
            _mainTableLayoutPanel.BackColor = Color.Black;

            // Layout is suspended while cells and styles are rebuilt and resumed once at the end,
            // which avoids a relayout for each change.
            _mainTableLayoutPanel.SuspendLayout();
            _mainTableLayoutPanel.Controls.Clear();
            _mainTableLayoutPanel.ColumnStyles.Clear();
            _mainTableLayoutPanel.RowStyles.Clear();

            _mainTableLayoutPanel.Dock = DockStyle.Fill;
            _mainTableLayoutPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            _mainTableLayoutPanel.ColumnCount = 3;
            _mainTableLayoutPanel.RowCount = 3;

            // Columns are a fixed 20-pixel left strip, a center that takes the remaining width,
            // and a fixed 220-pixel right column.
            _mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            _mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
            // Rows are a fixed 65-pixel top, a center that takes the remaining height, and a fixed
            // 85-pixel bottom. Only the center column uses these rows, because the side panels
            // span all three.
            _mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 65F));
            _mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 85F));

            List<Panel> panelsToStyle = new List<Panel> { _panelLeft, _panelTop, _dgvContainerPanel, _panelBottom, _panelRight };

            foreach (Panel p in panelsToStyle)
            {
                if (p != null)
                {
                    // Each panel fills its cell and shares the black background.
                    // BackgroundPanel_Click is attached exactly once, because it is removed before
                    // being added.
                    p.Dock = DockStyle.Fill;
                    p.BackColor = Color.Black;
                    EnableDoubleBuffering(p);
                    p.Click -= BackgroundPanel_Click;

                    p.Click += BackgroundPanel_Click;
                }
            }
            // Add panels directly to TLP
            _mainTableLayoutPanel.Controls.Add(_panelLeft, 0, 0);
            // The left panel spans all three rows, so it runs the full height beside the top, grid
            // and bottom cells.
            _mainTableLayoutPanel.SetRowSpan(_panelLeft, 3);

            _mainTableLayoutPanel.Controls.Add(_panelTop, 1, 0);
            _mainTableLayoutPanel.Controls.Add(_dgvContainerPanel, 1, 1);
            _mainTableLayoutPanel.Controls.Add(_panelBottom, 1, 2);

            _mainTableLayoutPanel.Controls.Add(_panelRight, 2, 0);
            _mainTableLayoutPanel.SetRowSpan(_panelRight, 3);

            // The grid is added to its container only if it is not already there, so a repeated
            // call does not reparent or duplicate it.
            if (dgvProcesses != null && !_dgvContainerPanel.Controls.Contains(dgvProcesses))
            {
                dgvProcesses.Dock = DockStyle.Fill;
                _dgvContainerPanel.Controls.Add(dgvProcesses);
            }

            // The account-name box also drives the grid filter. Every text change re-filters the
            // grid through OnSearchTextChanged.
            _txtNewAccountName.TextChanged -= OnSearchTextChanged;
            _txtNewAccountName.TextChanged += OnSearchTextChanged;

            this.Controls.Add(_mainTableLayoutPanel);
            // Moves the table to the back of the form's z-order after adding it.
            // ResumeLayout(true) then applies the pending layout at once.
            _mainTableLayoutPanel.SendToBack();
            _mainTableLayoutPanel.ResumeLayout(true);

            Console.WriteLine("InitializeLayoutAndPanels: Configuration complete.");
        }

        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            // Trims surrounding spaces before filtering, so " abc " and "abc" give the same
            // filter.
            ApplyGridFilter(_txtNewAccountName.Text.Trim());
        }

        /// <summary>
        /// Saves the path box into the shared settings when focus leaves it. The save only happens
        /// while the form is visible, the database manager and settings exist, and the text
        /// actually differs from the stored value. BtnBrowseDefaultExecutable_Click also calls this
        /// directly after a file is picked.
        /// </summary>
        private void TxtDefaultExecutablePath_Leave(object sender, EventArgs e)
        {
            if (!this.Visible) return;
            if (_dbManager == null || _currentAppSettings == null) return;

            if (_currentAppSettings.DefaultExecutablePath != _txtDefaultExecutablePath.Text)
            {
                // The path is stored exactly as typed, without trimming. SaveAppSettings then
                // writes the whole settings object, not just this field.
                _currentAppSettings.DefaultExecutablePath = _txtDefaultExecutablePath.Text;
                _dbManager.SaveAppSettings(_currentAppSettings);
                Log(LogLevel.Info, $"Default Executable Path updated to: '{_currentAppSettings.DefaultExecutablePath}'", nameof(MainForm));
            }
        }

        /// <summary>
        /// Opens a file picker seeded from the current path. On OK it writes the chosen file into
        /// the box and reuses the Leave handler to save and log it. If the dialog is cancelled,
        /// nothing changes.
        /// </summary>
        private void BtnBrowseDefaultExecutable_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*";
                dialog.Title = "Select Default Executable File";
                try
                {
                    // Prefill is best effort. The dialog starts in the path's folder only if that
                    // folder exists, and the old file name is preselected either way.
                    if (!string.IsNullOrWhiteSpace(_txtDefaultExecutablePath.Text))
                    {
                        string dir = Path.GetDirectoryName(_txtDefaultExecutablePath.Text);
                        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        {
                            dialog.InitialDirectory = dir;
                        }
                        dialog.FileName = Path.GetFileName(_txtDefaultExecutablePath.Text);
                    }
                }
                catch (ArgumentException) { }

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _txtDefaultExecutablePath.Text = dialog.FileName;
                    TxtDefaultExecutablePath_Leave(sender, e);
                }
            }
        }

        /// <summary>
        /// Saves the global arguments when focus leaves the box. It has the same visibility and
        /// null guards as the path handler, but it normalizes the text first.
        /// </summary>
        private void TxtGlobalArgs_Leave(object sender, EventArgs e)
        {
            if (!this.Visible) return;
            if (_dbManager == null || _currentAppSettings == null) return;

            // Empty or whitespace text becomes null; anything else is trimmed. Example: "  -x 1  "
            // is stored as "-x 1", and "   " is stored as null.
            string currentArgs = string.IsNullOrWhiteSpace(_txtGlobalArgs.Text) ? null : _txtGlobalArgs.Text.Trim();
            if (_currentAppSettings.GlobalAdditionalArguments != currentArgs)
            {
                _currentAppSettings.GlobalAdditionalArguments = currentArgs;
                _dbManager.SaveAppSettings(_currentAppSettings);
                Log(LogLevel.Info, $"Global Additional Arguments updated to: '{_currentAppSettings.GlobalAdditionalArguments}'", nameof(MainForm));
            }
        }

        /// <summary>
        /// Copies the check box state into settings on every change. The save is skipped when the
        /// database manager is missing, but the in-memory value still changes.
        /// </summary>
        private void ChkEnableAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            _currentAppSettings.EnableAutoStart = _chkEnableAutoStart.Checked;
            if (_dbManager != null) _dbManager.SaveAppSettings(_currentAppSettings);
        }

        /// <summary>
        /// Treats an account as active when its status starts with Running, Starting or Frozen,
        /// ignoring case. Example: "running (pid 42)" counts as active, while "Stopped" and a null
        /// or empty status do not.
        /// </summary>
        private bool IsAccountConsideredActive(ProcessEntry account)
        {
            if (account == null || string.IsNullOrEmpty(account.Status)) return false;
            string status = account.Status;
            return status.StartsWith("Running", StringComparison.OrdinalIgnoreCase) ||
                   status.StartsWith("Starting", StringComparison.OrdinalIgnoreCase) ||
                   status.StartsWith("Frozen", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts all entries in the binding list and those that IsAccountConsideredActive accepts,
        /// then writes both counts to the summary labels. The counting runs on the calling thread;
        /// only the label update is marshalled to the UI thread. Any exception is logged rather
        /// than thrown.
        /// </summary>
        private void UpdateSummaryPanel()
        {
            if (_dbManager == null) return;
            try
            {
                int totalAccounts = _processEntriesBindingList.Count;
                int activeAccounts = _processEntriesBindingList.Count(p => IsAccountConsideredActive(p));

                Action updateLabelsAction = () =>
                {
                    _lblTotalAccountsValue.Text = totalAccounts.ToString();
                    _lblActiveAccountsValue.Text = activeAccounts.ToString();
                };

                // The labels are updated only after both have window handles. Before that, the
                // update is skipped, but the debug log line is still written.
                if (_lblTotalAccountsValue.IsHandleCreated && _lblActiveAccountsValue.IsHandleCreated)
                {
                    // InvokeRequired is checked on one label only. Both labels are updated inside
                    // the same action, on that label's thread.
                    if (_lblTotalAccountsValue.InvokeRequired)
                    {
                        _lblTotalAccountsValue.Invoke(updateLabelsAction);
                    }
                    else
                    {
                        updateLabelsAction();
                    }
                }
                Log(LogLevel.Debug, $"UpdateSummaryPanel: Total Accounts: {totalAccounts}, Active Accounts: {activeAccounts}", nameof(MainForm));
            }
            catch (Exception ex) { Log(LogLevel.Error, $"Error updating summary panel.", nameof(MainForm), ex); }
        }

        /// <summary>
        /// Runs an elevated, hidden PowerShell command that does three things. It appends a host
        /// name entry to the system hosts file if the name is not already there. It then registers
        /// HTTP URL reservations for that host name and for localhost for the current Windows user.
        /// </summary>
        private void btnAddHostsEntry_Click(object sender, EventArgs e)
        {
            string entryToAdd = "127.0.0.1       botfather.local";
            // Builds the hosts file path from the system folder, for example the drivers\etc\hosts
            // file under the Windows system directory.
            string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

            string currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // Escapes backtick first, then dollar, so the user name survives inside PowerShell's
            // double-quoted string. Example: "PC\a$b" becomes "PC\a`$b". Reversing the order would
            // double the backtick added for the dollar.
            string safeUser = currentUser.Replace("`", "``").Replace("$", "`$");

            // The Select-String -Quiet check makes the hosts append happen at most once, even if
            // the button is pressed again.
            string psArgs = $@"If (!(Select-String -Path '{hostsPath}' -Pattern 'botfather.local' -Quiet)) {{ Add-Content -Path '{hostsPath}' -Value ([Environment]::NewLine + '{entryToAdd}') }}; netsh http add urlacl url=http://botfather.local:8025/ user=\""{safeUser}\""; netsh http add urlacl url=http://localhost:8025/ user=\""{safeUser}\""";

            // The "runas" verb asks for elevation, and it only works with UseShellExecute set to
            // true.
            var start = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + psArgs + "\"",
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                using (Process proc = Process.Start(start))
                {
                    // Blocks the UI thread until the elevated process exits. The success message
                    // appears only after that.
                    proc?.WaitForExit();
                    MessageBox.Show("Successfully unlocked botfather.local!\n\nPlease restart Botfather once for the new network bindings to take effect.", "One-Time Setup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("Administrator permissions are required to update the routing table. Operation cancelled.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Critical error updating routing table: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Finds the machine's first IPv4 address in a private range and then runs an elevated
        /// PowerShell command. The command reserves the HTTP URL on that address for the current
        /// user and adds an inbound TCP firewall rule for the same port.
        /// </summary>
        private void btnOpenLanAccess_Click(object sender, EventArgs e)
        {
            string lanIp = "";

            // Find the active private LAN IPv4 address
            try
            {
                // Any failure resolving the host's addresses is swallowed, and lanIp stays empty.
                // The check below then reports that detection failed.
                IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress ip in addresses)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        string ipStr = ip.ToString();
                        if (ipStr.StartsWith("192.168.") || ipStr.StartsWith("10.") || (ip.GetAddressBytes()[0] == 172 && ip.GetAddressBytes()[1] >= 16 && ip.GetAddressBytes()[1] <= 31))
                        {
                            lanIp = ipStr;
                            break;
                        }
                    }
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(lanIp))
            {
                MessageBox.Show("Could not detect a valid private LAN IP address (e.g., 192.168.x.x or 10.x.x.x).\n\nAre you connected to a network?", "Detection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Build the PowerShell command to Add the exact IP URL ACL and Firewall rule
            string currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // Uses the same backtick-then-dollar escaping as the hosts setup, for the same
            // double-quoted PowerShell string.
            string safeUser = currentUser.Replace("`", "``").Replace("$", "`$");

            string psArgs = $@"netsh http add urlacl url=http://{lanIp}:8025/ user=\""{safeUser}\""; netsh advfirewall firewall add rule name=\""Botfather Swarm (Port 8025)\"" dir=in action=allow protocol=TCP localport=8025";

            var start = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + psArgs + "\"",
                Verb = "runas", // Triggers the UAC prompt
                UseShellExecute = true
            };

            try
            {
                using (Process proc = Process.Start(start))
                {
                    // Waits for the elevated command to exit before confirming. It then logs the
                    // IP that was authorized.
                    proc?.WaitForExit();
                    MessageBox.Show($"Successfully unlocked LAN access!\n\n" +
                        $"• Network Interface Authorized: {lanIp}\n" +
                        $"• Firewall Port 8025 (TCP): OPEN\n\n" +
                        $"Please restart Botfather so the HTTP Listener can bind to the new address.",
                        "LAN Setup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    Log(LogLevel.Info, $"[Network] LAN Access unlocked by user for IP: {lanIp}", nameof(MainForm));
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("Administrator permissions are required to modify the Firewall and Routing table. Operation cancelled.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Critical error updating network rules: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recursively copies a directory tree, creating destination folders as needed. Files that
        /// already exist at the destination are left untouched rather than overwritten, so running
        /// it again copies only files that are missing.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                if (!File.Exists(destFile)) File.Copy(file, destFile);
            }
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)));
            }
        }
        /// <summary>
        /// Returns the menu item with the given Name, creating and appending it if none exists; an
        /// existing item gets its text updated. Only ToolStripMenuItem entries are searched. The
        /// click handler is removed and re-added, so repeated calls with the same handler leave
        /// exactly one subscription.
        /// </summary>
        private ToolStripMenuItem FindOrCreateMenuItem(ContextMenuStrip parentMenu, string name, string text, EventHandler onClick)
        {
            var item = parentMenu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(menuItem => menuItem.Name == name);
            if (item == null)
            {
                item = new ToolStripMenuItem(text) { Name = name };
                parentMenu.Items.Add(item);
            }
            else
            {
                item.Text = text;
            }

            item.Click -= onClick;
            item.Click += onClick;
            return item;
        }

        /// <summary>
        /// Rebuilds every grid column from scratch, in display order. Afterwards it makes all
        /// columns sort programmatically, so clicking a header does not sort the grid by itself.
        /// Only Sort and Notes are editable; every other column is read-only.
        /// </summary>
        private void SetupDataGridViewColumns()
        {
            if (dgvProcesses == null) return;

            dgvProcesses.Columns.Clear();
            dgvProcesses.ColumnHeadersVisible = true;
            dgvProcesses.RowTemplate.Height = 35;

            // The status column has no DataPropertyName, so binding never fills it.
            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "StatusIcon",
                HeaderText = "",
                Width = 30,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // Avatar column
            DataGridViewImageColumn avatarCol = new DataGridViewImageColumn
            {
                Name = "colAccountAvatar",
                HeaderText = "",
                DataPropertyName = "AccountAvatar",
                ImageLayout = DataGridViewImageCellLayout.Zoom,
                Width = 40,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False
            };
            // The avatar column binds to AccountAvatar and zooms the image to fit its 40-pixel
            // width while keeping the aspect ratio.
            dgvProcesses.Columns.Add(avatarCol);

            // DataPropertyName values must match property names on the bound items, or the cells
            // stay empty. The check boxes do not enter edit mode: DgvProcesses_CellClick applies a click.
            dgvProcesses.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colKeepAlive", HeaderText = "Keep Alive", DataPropertyName = "KeepAlive", Width = 40, ReadOnly = true, Resizable = DataGridViewTriState.False });
            dgvProcesses.Columns["colKeepAlive"].DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#242424");

            dgvProcesses.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colProxy", HeaderText = "Proxy", DataPropertyName = "Proxy", Width = 40, ReadOnly = true, Resizable = DataGridViewTriState.False });
            dgvProcesses.Columns["colProxy"].DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#242424");

            dgvProcesses.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colAutopilot", HeaderText = "Autopilot", DataPropertyName = "Autopilot", Width = 60, ReadOnly = true, Resizable = DataGridViewTriState.False });
            dgvProcesses.Columns["colAutopilot"].DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#242424");

            // Sort is one of the two editable columns, so users can type an order value directly
            // into the cell.
            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colSortOrder",
                HeaderText = "Sort",
                DataPropertyName = "SortOrder",
                Width = 50,
                ReadOnly = false,
                Resizable = DataGridViewTriState.False,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            });
            dgvProcesses.Columns["colSortOrder"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colServer",
                HeaderText = "Server",
                DataPropertyName = "Server",
                Width = 60,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            });
            dgvProcesses.Columns["colServer"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // When WindowTitle is null, the cell shows "(No Title)" instead.
            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colWindowTitle",
                HeaderText = "Account",
                DataPropertyName = "WindowTitle",
                Width = 180,
                MinimumWidth = 120,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { NullValue = "(No Title)" }
            });

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colAlliance",
                HeaderText = "Alliance",
                DataPropertyName = "Alliance",
                Width = 100,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            });
            dgvProcesses.Columns["colAlliance"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colLastLaunched",
                HeaderText = "Last Launched",
                DataPropertyName = "StartTimeLocalDisplay",
                Width = 130,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });
            dgvProcesses.Columns["colLastLaunched"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colNotes",
                HeaderText = "Notes",
                DataPropertyName = "Notes",
                Width = 200,
                MinimumWidth = 100,
                ReadOnly = false
            });

            // This is the only Fill column. It takes the width left over after the fixed-width
            // columns and never shrinks below 150 pixels.
            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colNeatoNote",
                HeaderText = "Account Information",
                DataPropertyName = "NEATO_Note",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 15,
                MinimumWidth = 150,
                ReadOnly = true
            });

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colCpu",
                HeaderText = "CPU",
                DataPropertyName = "CpuUsage",
                Width = 55,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            });
            dgvProcesses.Columns["colCpu"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            dgvProcesses.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colMem",
                HeaderText = "Mem",
                DataPropertyName = "MemoryUsage",
                Width = 70,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            });
            dgvProcesses.Columns["colMem"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // With Programmatic sort mode, a header click raises the grid's events but leaves the
            // sorting to code.
            foreach (DataGridViewColumn dgvCol in dgvProcesses.Columns)
            {
                dgvCol.SortMode = DataGridViewColumnSortMode.Programmatic;
            }
        }
        /// <summary>
        /// Stops the timer, then runs one monitoring cycle on a thread-pool thread. Because of
        /// this, a slow cycle cannot overlap the next tick.
        /// </summary>
        private void MonitorTimer_Tick(object sender, EventArgs e)
        {
            monitorTimer.Stop();

            // The continuation is scheduled on the synchronization context captured here on the UI
            // thread. It runs whether the cycle finished or threw, so a failed cycle still leads
            // to a refresh and a restart.
            Task.Run(() => _monitorService?.PerformMonitoringCycle())
               .ContinueWith(task =>
               {
                   // If the form's handle is gone or the form is disposed, the timer is not
                   // restarted, and monitoring stops.
                   if (this.IsHandleCreated && !this.IsDisposed)
                   {
                       this.BeginInvoke(new Action(() =>
                       {
                           // RefreshDbSync runs before the restart, so the next cycle begins only
                           // after the UI has picked up the latest data.
                           RefreshDbSync();
                           if (!monitorTimer.Enabled)
                           {
                               monitorTimer.Start();
                           }
                       }));
                   }
               }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
