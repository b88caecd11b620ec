/*
 * Builds and feeds the main window's account grid and side panels.
 * PopulateInitialProcessListFromDb loads accounts from the database into a binding list and a
 * separate filtered copy, then sets the grid's RowCount. The grid then asks for each visible cell
 * through DgvProcesses_CellValueNeeded, which reads that copy by row index. The two panel builders
 * clear their panel and re-add every control, laying them out top to bottom with a running Y
 * offset. Log filters by the configured level before writing to the console and, if enabled, to a
 * file. OpenPath sends https links and local paths to the shell and http links to the in-app web
 * dashboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Management;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The grid does not store rows; it requests each cell's value here, and the row index maps
        /// directly into _filteredEntries, so grid order is list order. Columns are matched by Name
        /// rather than index, so reordering the columns does not change which value a cell gets.
        /// </summary>
        private void DgvProcesses_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
        {
            // If the list is null or shorter than the grid's RowCount, the cell is left without a
            // value. For example, with RowCount 10 and only 8 entries, rows 8 and 9 get nothing
            // instead of throwing.
            if (_filteredEntries == null || e.RowIndex >= _filteredEntries.Count) return;
            var entry = _filteredEntries[e.RowIndex];
            switch (dgvProcesses.Columns[e.ColumnIndex].Name)
            {
                case "StatusIcon":
                    // Both texts use LastSeen; only the prefix changes with
                    // IsAccountConsideredActive, so the tooltip-style text reads "Running: last
                    // update …" or "Stopped: last seen …".
                    e.Value = IsAccountConsideredActive(entry) ? $"Running: last update {FormatRelativeTime(entry.LastSeen)}" : $"Stopped: last seen {FormatRelativeTime(entry.LastSeen)}";
                    break;
                case "colLastLaunched": e.Value = FormatRelativeTime(entry.LastLaunched); break;
                case "colSortOrder": e.Value = entry.SortOrder; break;
                case "colServer": e.Value = entry.Server; break;
                // The literal "Launching..." title is never shown as is: it becomes one of two
                // messages depending on Autopilot. Every other title passes through unchanged.
                case "colWindowTitle": e.Value = entry.WindowTitle == "Launching..." ? (entry.Autopilot ? "Connecting to Omni-Net..." : "Data unavailable without autopilot") : entry.WindowTitle; break;
                case "colAlliance": e.Value = entry.Alliance; break;
                case "colNotes": e.Value = entry.Notes; break;
                case "colNeatoNote": e.Value = entry.NEATO_Note; break;
                // CPU and memory are blanked for accounts not considered active, so the last
                // sampled figures of a stopped account are not displayed.
                case "colCpu": e.Value = IsAccountConsideredActive(entry) ? entry.CpuUsage : ""; break;
                case "colMem": e.Value = IsAccountConsideredActive(entry) ? entry.MemoryUsage : ""; break;
                case "colKeepAlive": e.Value = entry.KeepAlive; break;
                case "colProxy": e.Value = entry.Proxy; break;
                case "colAutopilot": e.Value = entry.Autopilot; break;
                case "colAccountAvatar":
                    // The avatar comes from ImageCache keyed by server and face URL. Whenever the
                    // cache runs the callback, the whole grid is invalidated on the UI thread so
                    // the avatar cells are requested again. The handle and disposed checks stop
                    // Invoke from running on a form that has no window or is already disposed.
                    e.Value = ImageCache.GetAvatar(entry.Server, entry.FaceUrl, () => {
                        if (this.IsHandleCreated && !this.IsDisposed) {
                            this.Invoke(new Action(() => dgvProcesses.Invalidate()));
                        }
                    });
                    break;
                // Any column not listed above shows an empty cell.
                default: e.Value = null; break;
            }
        }
        
        /// <summary>
        /// Replaces both lists on each call. If _dbManager or its result is null, both lists are
        /// empty and the grid gets zero rows. _filteredEntries is a separate list built by ToList,
        /// so later changes to the binding list do not reach the grid until that list is rebuilt.
        /// </summary>
        private void PopulateInitialProcessListFromDb()
        {
            var dbEntries = _dbManager?.GetAllAccounts();
            _processEntriesBindingList = new BindingList<ProcessEntry>(dbEntries ?? new List<ProcessEntry>());
            _filteredEntries = _processEntriesBindingList.ToList();
            // RowCount is set only after _filteredEntries is assigned, so every row index the grid
            // then asks for is within the new list.
            dgvProcesses.RowCount = _filteredEntries.Count;
            // Clearing the selection and the current cell leaves no row highlighted after a
            // reload.
            dgvProcesses.ClearSelection();
            dgvProcesses.CurrentCell = null;
            // The summary panel is refreshed from the same reload so the totals match the new
            // list.
            UpdateSummaryPanel();
            Log(LogLevel.Info, $"Account list populated with {_filteredEntries.Count} entries.");
            dgvProcesses.Invalidate();
        }
        
        /// <summary>
        /// Clicking empty background deselects the grid and moves focus to the clicked control, so
        /// keyboard input no longer goes to the grid.
        /// </summary>
        private void BackgroundPanel_Click(object? sender, EventArgs e)
        {
            if (dgvProcesses != null)
            {
                dgvProcesses.ClearSelection();
                dgvProcesses.CurrentCell = null;
                this.ActiveControl = (Control?)sender; 
            }
        }
        
        private void Log(LogLevel level, string message, string source = "MainForm", Exception? ex = null)
        {
            // Messages whose level, as an int, is below LogLevelToStore are dropped. For example,
            // with LogLevelToStore 2, a level with value 1 is dropped and a level with value 2 is
            // kept. When settings are not loaded yet, nothing is filtered.
            if (_currentAppSettings != null && (int)level < _currentAppSettings.LogLevelToStore) return;
            // Console output carries a local timestamp, the level and the source in brackets, and
            // it comes before the file check, so every message that passes the filter reaches the
            // console.
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] [{source}] {message}");
            if (_currentAppSettings != null && _currentAppSettings.EnableFileLogging)
            {
                // The file copy is written only when settings exist and EnableFileLogging is on;
                // the exception, if any, is passed only to the file logger.
                FileLogger.Log(level, message, source, ex);
            }
        }

        /// <summary>
        /// Null or empty paths do nothing. Any exception from starting the target is logged as an
        /// error rather than thrown, so callers need no try block.
        /// </summary>
        private void OpenPath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                    Log(LogLevel.Info, "[UX] Bounced secure link to Windows OS: " + path);
                }
                else if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    // Plain http links open in the in-app dashboard window instead of the system
                    // browser.
                    LaunchWebDashboard(path, "Botfather Web UI");
                }
                else
                {
                    // Anything without an http or https prefix, such as a file or folder path, is
                    // opened by the shell with its associated program.
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
            }
            catch (Exception ex) { Log(LogLevel.Error, "Failed to open path: " + ex.Message); }
        }
        
        /// <summary>
        /// Rebuilds the top panel from scratch, so it can run again without stacking duplicate
        /// controls. The account row sits at Y = 5 + 25 = 30.
        /// </summary>
        private void CreateAndPlaceTopPanelControls()
        {
            _panelTop.Controls.Clear();
            int controlMargin = 5; 
            int currentY = controlMargin; 
            int currentX = controlMargin;
            int addAccountRowY = currentY + 25; 
            // The text box height drives the row layout; a height of 0 falls back to 25.
            int textBoxDefaultHeight = _txtNewAccountName.Height > 0 ? _txtNewAccountName.Height : 25;
            var boldFont = new Font(this.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
            int innerMargin = 5;
            
            _lblNewAccountName.Text = "Search / New Account:";
            _lblNewAccountName.AutoSize = true;
            _lblNewAccountName.ForeColor = Color.White;
            _lblNewAccountName.Font = boldFont;
            // Centres the label vertically against the text box. For example, with a text box
            // height of 23 and a label height of 17, the label's Y is 30 + 3 = 33.
            _lblNewAccountName.Location = new Point(currentX, addAccountRowY + (textBoxDefaultHeight - _lblNewAccountName.Height) / 2);
            _panelTop.Controls.Add(_lblNewAccountName);
            
            int newAccX = _lblNewAccountName.Right + innerMargin;
            _txtNewAccountName.Name = "txtNewAccountName"; _txtNewAccountName.Width = 300; _txtNewAccountName.Location = new Point(newAccX, addAccountRowY); _txtNewAccountName.TabIndex = 0;
            _txtNewAccountName.BackColor = Color.FromArgb(40, 40, 40); 
            _txtNewAccountName.ForeColor = Color.LimeGreen; 
            _txtNewAccountName.BorderStyle = BorderStyle.FixedSingle; 
            _panelTop.Controls.Add(_txtNewAccountName);

            _btnAddAccount.Name = "btnAddAccount"; _btnAddAccount.Text = "Add Account"; _btnAddAccount.AutoSize = false; _btnAddAccount.Size = new Size(100, textBoxDefaultHeight + 2); 
            // The button is 2 px taller than the text box and 1 px higher, so it overlaps the
            // box's top and bottom edges by one pixel each.
            _btnAddAccount.Location = new Point(_txtNewAccountName.Right + innerMargin, addAccountRowY - 1); _btnAddAccount.TabIndex = 1;
            // Removing the handler before adding it keeps a single subscription when this method
            // runs more than once.
            _btnAddAccount.Click -= new EventHandler(this.BtnAddAccount_Click);
            _btnAddAccount.Click += new EventHandler(this.BtnAddAccount_Click);
            _btnAddAccount.FlatStyle = FlatStyle.Flat; 
            _btnAddAccount.FlatAppearance.BorderColor = Color.DimGray; 
            _btnAddAccount.ForeColor = Color.White; 
            _btnAddAccount.BackColor = Color.FromArgb(50,50,50);
            _panelTop.Controls.Add(_btnAddAccount);
            
            // The panel height fits the row exactly, e.g. 30 + 23 + 5 = 58 for a text box height
            // of 23.
            _panelTop.Height = addAccountRowY + textBoxDefaultHeight + controlMargin;
            Log(LogLevel.Debug, "Top panel controls (Add Account) configured.");
        }

        /// <summary>
        /// Rebuilds the right panel by stacking controls down rpCurrentY. Each control is placed at
        /// the current Y, and Y then grows by that control's height plus a gap, so reordering
        /// blocks shifts everything below them.
        /// </summary>
        private void CreateAndPlaceRightPanelControls()
        {
            _panelRight.Controls.Clear();
            int innerMargin = 10;
            int rpCurrentY = innerMargin;
            var boldFont = new Font(this.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
            int textVerticalAlignOffset = -2;

            _pbLogo.Name = "pbLogo"; 
            _pbLogo.SizeMode = PictureBoxSizeMode.Zoom;
            _pbLogo.Location = new Point(innerMargin, rpCurrentY);
            // The logo width is the smaller of 200 and the panel width minus both margins. For
            // example, a 180-px panel gives 160, and the height is always 190.
            _pbLogo.Size = new Size(Math.Min(200, (_panelRight.ClientSize.Width - 2 * innerMargin)), 190);
            _pbLogo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            
            try
            {
                // The logo is looked up in an images folder under the application's base
                // directory. When it is missing, a grey box with a centred "Logo N/A" label is
                // shown; any load error tints the box dark red instead.
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "MibeFen-logo.png");
                if (File.Exists(logoPath))
                {
                    using (var fs = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        _pbLogo.Image = Image.FromFile(logoPath);
                    }
                }
                else 
                {
                    Log(LogLevel.Warning, "Logo image not found at " + logoPath);
                    _pbLogo.BackColor = Color.DarkGray;
                    // The label takes the picture box's client size, so its centred text sits in
                    // the middle of the logo area.
                    var lblNaText = new Label { Text = "Logo N/A", ForeColor = Color.Black, BackColor = Color.Transparent, AutoSize = false, Size = _pbLogo.ClientSize, TextAlign = ContentAlignment.MiddleCenter, Font = boldFont };
                    _pbLogo.Controls.Add(lblNaText);
                }
            }
            catch(Exception ex) 
            {
                Log(LogLevel.Error, "Error loading logo: " + ex.Message, ex: ex);
                _pbLogo.BackColor = Color.FromArgb(64,0,0); 
            }
            _panelRight.Controls.Add(_pbLogo);
            // With the logo at Y 10 and 190 px tall, the clock starts at Y 215.
            rpCurrentY += _pbLogo.Height + 15; 

            _lblClock.Name = "lblClock";
            _lblClock.AutoSize = false;
            _lblClock.Width = _panelRight.Width - (2 * innerMargin);
            _lblClock.Height = 24;
            _lblClock.TextAlign = ContentAlignment.MiddleCenter;
            _lblClock.Font = new Font("Consolas", 16, FontStyle.Bold);
            _lblClock.ForeColor = Color.Gold;
            _lblClock.Location = new Point(innerMargin, rpCurrentY);
            
            // The zone ID depends on the OS: the IANA name on Unix and the Windows registry name
            // elsewhere, both meaning US Central time. The label shows the converted time as it
            // was when the panel was built.
            TimeZoneInfo centralZone = TimeZoneInfo.FindSystemTimeZoneById(Environment.OSVersion.Platform == PlatformID.Unix ? "America/Chicago" : "Central Standard Time");
            _lblClock.Text = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, centralZone).ToString("HH:mm:ss");
            _panelRight.Controls.Add(_lblClock);
            rpCurrentY += _lblClock.Height + 15;

            FontFamily familyToUse = (this.Font?.FontFamily ?? FontFamily.GenericSansSerif);
            
            // The version label doubles as a link: the hand cursor and click handler open the
            // version history.
            _lblVersion.Text = "Version " + Application.ProductVersion; 
            _lblVersion.ForeColor = Color.Gray; 
            _lblVersion.Font = new Font(familyToUse, 8, FontStyle.Italic);
            _lblVersion.AutoSize = false; _lblVersion.Width = _panelRight.Width - (2 * innerMargin); _lblVersion.Height = 16;
            _lblVersion.TextAlign = ContentAlignment.MiddleRight;
            _lblVersion.Location = new Point(innerMargin, rpCurrentY);
            _lblVersion.Cursor = Cursors.Hand;
            _lblVersion.Click -= new EventHandler(this.LblVersion_Click);
            _lblVersion.Click += new EventHandler(this.LblVersion_Click);
            _panelRight.Controls.Add(_lblVersion);
            rpCurrentY += _lblVersion.Height + 4; 

            _lblLicenseStatus.Name = "lblLicenseStatus";
            // A blank or whitespace VerifiedUserName shows the free text in dark grey; otherwise
            // the licensed name is shown in gold.
            _lblLicenseStatus.Text = string.IsNullOrWhiteSpace(MainForm.VerifiedUserName) ? "[Free Version]" : $"Licensed to {MainForm.VerifiedUserName}!";
            _lblLicenseStatus.ForeColor = string.IsNullOrWhiteSpace(MainForm.VerifiedUserName) ? Color.DarkGray : Color.Gold; 
            _lblLicenseStatus.Font = new Font(familyToUse, 8, FontStyle.Bold);
            _lblLicenseStatus.AutoSize = false; _lblLicenseStatus.Width = _panelRight.Width - (2 * innerMargin); _lblLicenseStatus.Height = 16;
            _lblLicenseStatus.TextAlign = ContentAlignment.MiddleRight;
            _lblLicenseStatus.Location = new Point(innerMargin, rpCurrentY);
            _panelRight.Controls.Add(_lblLicenseStatus);

            // The update check is started and not awaited, so building the panel continues while
            // it runs.
            CheckForUpdatesAsync(true);
            rpCurrentY += _lblLicenseStatus.Height + 20; 

            _chkEnableAutoStart.Name = "chkEnableAutoStart";
            _chkEnableAutoStart.Text = "Enable Auto Start";
            _chkEnableAutoStart.AutoSize = true;
            _chkEnableAutoStart.Location = new Point(innerMargin, rpCurrentY);
            // Reads _currentAppSettings without a null check, so settings must be loaded before
            // this method runs, unlike Log, which accepts null settings.
            _chkEnableAutoStart.Checked = _currentAppSettings.EnableAutoStart;
            _chkEnableAutoStart.CheckedChanged -= new EventHandler(this.ChkEnableAutoStart_CheckedChanged);
            _chkEnableAutoStart.CheckedChanged += new EventHandler(this.ChkEnableAutoStart_CheckedChanged);
            _chkEnableAutoStart.ForeColor = Color.White; 
            _chkEnableAutoStart.Font = boldFont;
            _panelRight.Controls.Add(_chkEnableAutoStart);
            
            // Custom OwnerDrawn Check Bubble Handler for dark mode contrast
            _chkEnableAutoStart.Paint += (s, e) =>
            {
                // Replaces the default check box drawing for the dark theme. It paints the whole
                // control black, draws a 14-px white-bordered box centred vertically, draws a
                // two-stroke lime tick when checked, and draws the text starting at x 20. For
                // example, a control height of 18 puts the box at Y 2.
                e.Graphics.Clear(Color.Black);
                int boxSize = 14;
                var box = new Rectangle(0, (_chkEnableAutoStart.Height - boxSize) / 2, boxSize, boxSize);
                e.Graphics.FillRectangle(Brushes.Black, box);
                e.Graphics.DrawRectangle(Pens.White, box);
                if (_chkEnableAutoStart.Checked)
                {
                    using (var p = new Pen(Color.LimeGreen, 2.5f))
                    {
                        e.Graphics.DrawLine(p, box.X + 3, box.Y + 7, box.X + 6, box.Y + 11);
                        e.Graphics.DrawLine(p, box.X + 6, box.Y + 11, box.X + 12, box.Y + 3);
                    }
                }
                TextRenderer.DrawText(e.Graphics, _chkEnableAutoStart.Text, _chkEnableAutoStart.Font,
                    new Point(20, (_chkEnableAutoStart.Height - _chkEnableAutoStart.Font.Height) / 2), Color.White);
            };

            rpCurrentY += _chkEnableAutoStart.Height + 10; 
            
            // UI HOOK: Pause Auto Start Toggle Button
            _btnPauseAutoStart.Name = "btnPauseAutoStart";
            // The pause button gets no text here; its caption and look come from UpdatePauseUI,
            // which runs once the button has been added.
            _btnPauseAutoStart.Size = new Size(130, 25);
            _btnPauseAutoStart.FlatStyle = FlatStyle.Flat;
            _btnPauseAutoStart.FlatAppearance.BorderColor = Color.Gray;
            _btnPauseAutoStart.Cursor = Cursors.Hand;
            _btnPauseAutoStart.Click -= (s, e) => TogglePauseAutoStart();
            _btnPauseAutoStart.Click += (s, e) => TogglePauseAutoStart();
            _btnPauseAutoStart.Location = new Point(innerMargin + 15, rpCurrentY);
            _panelRight.Controls.Add(_btnPauseAutoStart);
            UpdatePauseUI();
            
            rpCurrentY += _btnPauseAutoStart.Height + 20; 
            
            _lblTotalAccountsText.Name = "lblTotalAccountsTextProg"; _lblTotalAccountsText.Text = "Total Accounts:";
            _lblTotalAccountsText.AutoSize = true; _lblTotalAccountsText.Location = new Point(innerMargin, rpCurrentY);
            _lblTotalAccountsText.ForeColor = Color.White; _lblTotalAccountsText.Font = boldFont;
            _panelRight.Controls.Add(_lblTotalAccountsText);
            _lblTotalAccountsValue.Name = "lblTotalAccountsValueProg"; _lblTotalAccountsValue.Text = "0";
            _lblTotalAccountsValue.AutoSize = false; _lblTotalAccountsValue.TextAlign = ContentAlignment.MiddleLeft;
            _lblTotalAccountsValue.Width = 50; _lblTotalAccountsValue.Height = _lblTotalAccountsText.Height;
            // The value label has the same height as its caption, so the centring term is 0 and
            // the -2 offset raises it 2 px. It starts 5 px right of the caption.
            _lblTotalAccountsValue.Location = new Point(_lblTotalAccountsText.Right + 5, _lblTotalAccountsText.Top + (_lblTotalAccountsText.Height - _lblTotalAccountsValue.Height) / 2 + textVerticalAlignOffset);
            _lblTotalAccountsValue.ForeColor = Color.White; _lblTotalAccountsValue.Font = boldFont;
            _panelRight.Controls.Add(_lblTotalAccountsValue);
            rpCurrentY += _lblTotalAccountsText.Height + 10; 
            
            _lblActiveAccountsText.Name = "lblActiveAccountsTextProg"; _lblActiveAccountsText.Text = "Active Accounts:";
            _lblActiveAccountsText.AutoSize = true; _lblActiveAccountsText.Location = new Point(innerMargin, rpCurrentY);
            _lblActiveAccountsText.ForeColor = Color.White; _lblActiveAccountsText.Font = boldFont;
            _panelRight.Controls.Add(_lblActiveAccountsText);
            _lblActiveAccountsValue.Name = "lblActiveAccountsValueProg"; _lblActiveAccountsValue.Text = "0";
            _lblActiveAccountsValue.AutoSize = false; _lblActiveAccountsValue.TextAlign = ContentAlignment.MiddleLeft;
            _lblActiveAccountsValue.Width = 50; _lblActiveAccountsValue.Height = _lblActiveAccountsText.Height;
            // Same placement as the total-accounts value: 5 px right of its caption and raised 2
            // px.
            _lblActiveAccountsValue.Location = new Point(_lblActiveAccountsText.Right + 5, _lblActiveAccountsText.Top + (_lblActiveAccountsText.Height - _lblActiveAccountsValue.Height) / 2 + textVerticalAlignOffset);
            _lblActiveAccountsValue.ForeColor = Color.White; _lblActiveAccountsValue.Font = boldFont;
            _panelRight.Controls.Add(_lblActiveAccountsValue);
            rpCurrentY += _lblActiveAccountsText.Height + 30; 

            int buttonSpacing = 10;
            // Fits two buttons per row with a 10-px gap. For example, a 220-px panel gives (220 -
            // 20 - 10) / 2 = 95 px per button.
            int buttonWidth = (_panelRight.Width - (2 * innerMargin) - buttonSpacing) / 2;
            int buttonHeight = 30;

            // UI HOOK: Primary Desktop Settings Dialog Button
            _btnOpenSettings.Name = "btnOpenSettings"; _btnOpenSettings.Text = "Settings";
            _btnOpenSettings.FlatStyle = FlatStyle.Flat; _btnOpenSettings.FlatAppearance.BorderColor = Color.Gray;
            _btnOpenSettings.ForeColor = Color.White; _btnOpenSettings.BackColor = Color.FromArgb(64,64,64);
            _btnOpenSettings.Size = new Size(buttonWidth, buttonHeight);
            _btnOpenSettings.Location = new Point(innerMargin, rpCurrentY);
            _btnOpenSettings.Click -= new EventHandler(this.BtnOpenSettings_Click);
            _btnOpenSettings.Click += new EventHandler(this.BtnOpenSettings_Click);
            _panelRight.Controls.Add(_btnOpenSettings);
            
            // UI HOOK: Primary Desktop Proxy Registration Dialog Button
            _btnOpenProxies.Name = "btnOpenProxies"; _btnOpenProxies.Text = "Proxies";
            _btnOpenProxies.FlatStyle = FlatStyle.Flat; _btnOpenProxies.FlatAppearance.BorderColor = Color.Gray;
            _btnOpenProxies.ForeColor = Color.White; _btnOpenProxies.BackColor = Color.FromArgb(64,64,64);
            _btnOpenProxies.Size = new Size(buttonWidth, buttonHeight);
            _btnOpenProxies.Location = new Point(_btnOpenSettings.Right + buttonSpacing, rpCurrentY);
            // Opens the proxy editor as a modal dialog owned by this form and disposes it on
            // close. The ! asserts that _dbManager is set by the time of the click.
            _btnOpenProxies.Click += (s, e) => {
                using (var proxyForm = new ProxySettingsForm(_dbManager!)) proxyForm.ShowDialog(this);
            };
            _panelRight.Controls.Add(_btnOpenProxies);
            rpCurrentY += buttonHeight + 10; 
            
            // UI HOOK: Secondary Desktop Cron Tasks Quick-Link Button
            _btnOpenTasks.Name = "btnOpenTasks"; _btnOpenTasks.Text = "Tasks";
            _btnOpenTasks.FlatStyle = FlatStyle.Flat; _btnOpenTasks.FlatAppearance.BorderColor = Color.Gray;
            _btnOpenTasks.ForeColor = Color.White; _btnOpenTasks.BackColor = Color.FromArgb(64,64,64);
            _btnOpenTasks.Size = new Size(buttonWidth, buttonHeight);
            _btnOpenTasks.Location = new Point(innerMargin, rpCurrentY);
            _btnOpenTasks.Click += (s, e) => {
                // The Tasks and Logs buttons open pages of the same local web server in the in-app
                // dashboard, each with its own window title.
                LaunchWebDashboard("http://localhost:8025/cron", "Botfather Task Scheduler");
            };
            _panelRight.Controls.Add(_btnOpenTasks);

            // UI HOOK: Secondary Desktop Process Console Monitoring Button
            _btnOpenLogs.Name = "btnOpenLogs"; _btnOpenLogs.Text = "Logs";
            _btnOpenLogs.FlatStyle = FlatStyle.Flat; _btnOpenLogs.FlatAppearance.BorderColor = Color.Gray;
            _btnOpenLogs.ForeColor = Color.White; _btnOpenLogs.BackColor = Color.FromArgb(64,64,64);
            _btnOpenLogs.Size = new Size(buttonWidth, buttonHeight);
            _btnOpenLogs.Location = new Point(_btnOpenTasks.Right + buttonSpacing, rpCurrentY);
            _btnOpenLogs.Click += (s, e) => {
                LaunchWebDashboard("http://localhost:8025/logs", "Botfather System Logs");
            };
            _panelRight.Controls.Add(_btnOpenLogs);
            rpCurrentY += buttonHeight + 20; 
            
            // Both usage labels start with zero placeholder text until something else updates
            // them.
            _lblBotfatherUsage.Name = "lblBotfatherUsage"; _lblBotfatherUsage.Text = "Botfather: 0.0% CPU | 0.0 MB";
            _lblBotfatherUsage.AutoSize = false; _lblBotfatherUsage.Width = _panelRight.Width - (2 * innerMargin); _lblBotfatherUsage.Height = 16;
            _lblBotfatherUsage.TextAlign = ContentAlignment.MiddleCenter; _lblBotfatherUsage.ForeColor = Color.DarkGray;
            _lblBotfatherUsage.Font = new Font(familyToUse, 8, FontStyle.Regular); 
            _lblBotfatherUsage.Location = new Point(innerMargin, rpCurrentY);
            _panelRight.Controls.Add(_lblBotfatherUsage);
            rpCurrentY += _lblBotfatherUsage.Height + 5;
            
            _lblTotalUsage.Name = "lblTotalUsage"; _lblTotalUsage.Text = "Swarm Load: 0.0% CPU | 0.0 MB";
            _lblTotalUsage.AutoSize = false; _lblTotalUsage.Width = _panelRight.Width - (2 * innerMargin); _lblTotalUsage.Height = 16;
            _lblTotalUsage.TextAlign = ContentAlignment.MiddleCenter; _lblTotalUsage.ForeColor = Color.LimeGreen;
            _lblTotalUsage.Font = new Font(familyToUse, 8, FontStyle.Bold); 
            _lblTotalUsage.Location = new Point(innerMargin, rpCurrentY);
            _panelRight.Controls.Add(_lblTotalUsage);
            rpCurrentY += _lblTotalUsage.Height + 25; 
            
            // UI HOOK: Bottom Right Donate Button
            var picDonate = new PictureBox 
            { 
                Name = "picDonate",
                Visible = !_currentAppSettings.HasDonated,
                SizeMode = PictureBoxSizeMode.AutoSize, 
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // The donate picture is a local control, not a field, and is hidden once HasDonated is
            // set. A missing file is turned into an exception so that one fallback path handles
            // both a missing file and a load failure.
            try 
            {
                string donatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "btn_donate_LG.gif");
                if (File.Exists(donatePath))
                {
                    using (var fs = new FileStream(donatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The file is copied into memory first because Image.FromStream needs its
                        // stream for as long as the image lives; the memory stream stays open
                        // while the file stream closes.
                        var ms = new MemoryStream();
                        fs.CopyTo(ms);
                        ms.Position = 0;
                        picDonate.Image = Image.FromStream(ms);
                    }
                }
                else
                {
                    throw new FileNotFoundException("Donate image not found.");
                }
            }
            catch(Exception ex) 
            { 
                Log(LogLevel.Warning, "Using fallback Donate button. (" + ex.Message + ")");
                // The fallback is a 100 × 30 grey bitmap with "DONATE" centred in yellow, matching
                // the default size used for placement below.
                Bitmap donateFallback = new Bitmap(100, 30);
                using (var g = Graphics.FromImage(donateFallback))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(Color.FromArgb(64,64,64));
                    using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
                    using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.DrawString("DONATE", font, Brushes.Yellow, new RectangleF(0, 0, 100, 30), format);
                    }
                }
                picDonate.Image = donateFallback; 
            }
            // Places the picture in the bottom-right corner inside the margin. For example, a 220
            // × 600 panel with a 92 × 26 image puts it at (118, 564); the anchor then keeps it
            // there when the panel resizes.
            int picWidth = picDonate.Image?.Width ?? 100;
            int picHeight = picDonate.Image?.Height ?? 30;
            picDonate.Location = new Point(_panelRight.ClientSize.Width - picWidth - innerMargin, _panelRight.ClientSize.Height - picHeight - innerMargin);
            
            picDonate.Click -= new EventHandler(this.PicDonate_Click);
            picDonate.Click += new EventHandler(this.PicDonate_Click);
            
            _panelRight.Controls.Add(picDonate);
            Log(LogLevel.Debug, "Right panel controls created.");
        }
        
        /// <summary>
        /// Shows the changelog held by UpdateService in a modal window that is disposed when it
        /// closes.
        /// </summary>
        private void LblVersion_Click(object? sender, EventArgs e)
        {
            using (var vForm = new VersionHistoryForm(UpdateService.FetchedChangelog, this)) vForm.ShowDialog(this);
        }
    }
}
