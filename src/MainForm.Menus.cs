/*
 * Builds the main form's menus and the process grid's look, and handles window focusing and the
 * auto-start pause timer. SetupContextMenuProgrammaticallyIfNeeded fills the account right-click
 * menu and attaches it to dgvProcesses. InitializeMainMenuStrip rebuilds the File, Tools, View and
 * Help menus, and most toggles write straight back to _currentAppSettings through
 * SettingsManager.Save. The pause logic keeps its state in the nullable AutoStartResumeTime and in
 * _chkEnableAutoStart: TogglePauseAutoStart and PauseAutostart set them, and UpdatePauseUI both
 * shows them and clears them once the time has passed. UpdateAutopilotColumnVisibility shows or
 * hides autopilot columns and widens the form so they fit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using System.Security.Principal;

using MibeFen.Services;
using MibeFen.Models;
using MibeFen.Properties;
using DarkMenuRenderer = Botfather.MapViewerForm.DarkMenuRenderer;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reuses a ContextMenuStrip named "cmsAccountActions" from components if one exists,
        /// otherwise creates one, then rebuilds all its items from scratch. Because Items is
        /// cleared first, calling this more than once does not duplicate entries.
        /// </summary>
        private void SetupContextMenuProgrammaticallyIfNeeded()
        {
            // Buscar si ya está (desde Designer) en components
            this.cmsAccountActions = components?.Components?.OfType<ContextMenuStrip>().FirstOrDefault(c => c.Name == "cmsAccountActions")
                                     ?? new ContextMenuStrip();

            // If it was created manually (not from Designer), give it a name and renderer
            if (cmsAccountActions.Name != "cmsAccountActions")
            {
                // Only a strip built here gets the name and the dark renderer; a strip found in
                // components keeps the renderer it already had.
                cmsAccountActions.Name = "cmsAccountActions";
                cmsAccountActions.Renderer = new DarkMenuRenderer();
            }

            // Clear and rebuild
            cmsAccountActions.Items.Clear();


            // Items
            this.tsmiStartAccount = CreateMenuItem("tsmiStartAccount", "Start Account", TsmiStartAccount_Click);
            this.tsmiStopAccount = CreateMenuItem("tsmiStopAccount", "Stop Account", TsmiStopAccount_Click);
            this.tsmiToggleKeepAlive = CreateMenuItem("tsmiToggleKeepAlive", "Toggle Keep Alive", TsmiToggleKeepAlive_Click);
            this.tsmiToggleProxy = CreateMenuItem("tsmiToggleProxy", "Toggle Proxy", TsmiToggleProxy_Click);
            this.tsmiToggleAutopilot = CreateMenuItem("tsmiToggleAutopilot", "Toggle Autopilot", TsmiToggleAutopilot_Click);
            this.tsmiDeleteAccount = CreateMenuItem("tsmiDeleteAccount", "Delete Account", TsmiDeleteAccount_Click);

            // Primera sección
            cmsAccountActions.Items.Add(tsmiStartAccount);
            cmsAccountActions.Items.Add(tsmiStopAccount);
            cmsAccountActions.Items.Add(tsmiToggleKeepAlive);
            cmsAccountActions.Items.Add(tsmiToggleProxy);
            cmsAccountActions.Items.Add(tsmiToggleAutopilot);
            // The separator sets Delete Account apart from the start, stop and toggle actions
            // above it.
            cmsAccountActions.Items.Add(new ToolStripSeparator());
            cmsAccountActions.Items.Add(tsmiDeleteAccount);

            // Edit, the two viewers and browser login come after Delete, in the order they are
            // added here, with no separator between them.
            this.tsmiEditAccount = CreateMenuItem("tsmiEditAccount", "Edit Account...", TsmiEditAccount_Click);
            cmsAccountActions.Items.Add(tsmiEditAccount);

            this.tsmiViewAutopilot = CreateMenuItem("tsmiViewAutopilot", "🌐 View Autopilot", TsmiViewAutopilot_Click);
            cmsAccountActions.Items.Add(tsmiViewAutopilot);

            this.tsmiViewMonitorCity = CreateMenuItem("tsmiViewMonitorCity", "🏙️ View MonitorCity", TsmiViewMonitorCity_Click);
            cmsAccountActions.Items.Add(tsmiViewMonitorCity);

            this.tsmiLoginBrowser = CreateMenuItem("tsmiLoginBrowser", "🌍 Login via Web Browser", TsmiLoginBrowser_Click);
            cmsAccountActions.Items.Add(tsmiLoginBrowser);

            // Refresh List option
            cmsAccountActions.Items.Add(new ToolStripSeparator { Name = "sepRefresh" });

            // The "sepRefresh" separator keeps the list refresh apart from the per-account
            // actions.
            this.tsmiRefreshListContextMenu = CreateMenuItem("tsmiRefreshListContextMenu", "Refresh List", TsmiRefreshListContextMenu_Click);
            cmsAccountActions.Items.Add(tsmiRefreshListContextMenu);

            // Vincular explícitamente al DGV si no se hizo antes
            if (dgvProcesses != null)
            {
                // The strip is assigned only when the grid already exists, so calling this before
                // the grid is created leaves the grid without a menu.
                dgvProcesses.ContextMenuStrip = cmsAccountActions;
            }

            // Opcional: actualizar enable/disable al abrir el menú según la fila actual
            cmsAccountActions.Opening -= ContextMenuAccountActions_Opening;
            // Removing the handler before adding it means the Opening handler stays attached only
            // once, however many times the menu is rebuilt.
            cmsAccountActions.Opening += ContextMenuAccountActions_Opening;
        }

        /// <summary>
        /// Creates a menu item with its Name set so it can be found by key in Items, and wires the
        /// click handler.
        /// </summary>
        private ToolStripMenuItem CreateMenuItem(string name, string text, EventHandler onClick)
        {
            var item = new ToolStripMenuItem(text) { Name = name };
            item.Click += onClick;
            return item;
        }


        /// <summary>
        /// Turns on double buffering for one control by setting the protected
        /// Control.DoubleBuffered property through reflection, since it cannot be set from outside
        /// the control. Under a Remote Desktop session it returns without changing anything.
        /// </summary>
        public static void EnableDoubleBuffering(Control control)
        {
            // Apply double buffering to individual controls instead of the Form itself to prevent Windows from refusing to minimize via taskbar
            if (System.Windows.Forms.SystemInformation.TerminalServerSession) return;
            // Looks up the non-public instance property; the null-conditional call means nothing
            // happens if the lookup returns null.
            var prop = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            prop?.SetValue(control, true, null);
        }

        /// <summary>
        /// Brings the first top-level window of process pid whose title contains expectedTitle to
        /// the front, and resizes and centres it if it has shrunk. Any failure, such as a pid with
        /// no running process, is logged instead of thrown.
        /// </summary>
        private void FocusProcess(int pid, string expectedTitle)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                // Lets the target process take the foreground before this process calls
                // SetForegroundWindow on its window.
                NativeMethods.AllowSetForegroundWindow(pid);

                // --- RESCUE LOGIC FOR COLLAPSED WINDOWS ---
                int targetWidth = 1024;
                // The default rescue size is 1024x768 and applies when RescueResolution is missing
                // or cannot be parsed.
                int targetHeight = 768;
                if (_currentAppSettings != null && !string.IsNullOrWhiteSpace(_currentAppSettings.RescueResolution))
                {
                    // Lower-casing first means both "1280x720" and "1280X720" become 1280 by 720.
                    // A value such as "1280x" or "1280x720x1" does not split into exactly two
                    // integers, so the defaults stay.
                    string[] parts = _currentAppSettings.RescueResolution.ToLower().Split('x');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int parsedWidth) && int.TryParse(parts[1], out int parsedHeight))
                    {
                        targetWidth = parsedWidth;
                        targetHeight = parsedHeight;
                    }
                }

                // Set inside the callback so the outer loop stops after the first thread that owns
                // a matching window.
                bool found = false;
                foreach (ProcessThread thread in p.Threads)
                {
                    if (found) break;
                    // Lists every top-level window of each thread; returning true from the
                    // callback moves on to the next window.
                    NativeMethods.EnumThreadWindows((uint)thread.Id, (hWnd, lParam) =>
                    {
                        // Windows that have an owner, such as dialogs, are skipped so only a main
                        // window can match.
                        if (NativeMethods.GetWindow(hWnd, NativeMethods.GW_OWNER) != IntPtr.Zero) return true;
                        int length = NativeMethods.GetWindowTextLength(hWnd);
                        // Windows with no title are skipped; this also keeps the buffer below from
                        // being sized for an empty title.
                        if (length == 0) return true;

                        // The capacity is length + 1 so the terminating null fits and
                        // GetWindowText does not cut off the last character.
                        StringBuilder sb = new StringBuilder(length + 1);
                        NativeMethods.GetWindowText(hWnd, sb, sb.Capacity);

                        // Strict Window matching
                        if (!string.IsNullOrWhiteSpace(expectedTitle) && sb.ToString().IndexOf(expectedTitle, StringComparison.OrdinalIgnoreCase) < 0)
                            return true;


                        // Restoring comes before the size check, so a minimized window is measured
                        // at its restored size.
                        NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
                        NativeMethods.SetForegroundWindow(hWnd);

                        // Check if the window is collapsed
                        NativeMethods.RECT rect;
                        NativeMethods.GetWindowRect(hWnd, out rect);

                        // Width and height come from screen coordinates; a window of 160x40 counts
                        // as collapsed because it fails both limits.
                        int currentWidth = rect.Right - rect.Left;
                        int currentHeight = rect.Bottom - rect.Top;

                        // If the window is too small (e.g., under 200x100), it's collapsed. Let's rescue it!
                        if (currentWidth < 200 || currentHeight < 100)
                        {
                            // Target Monitor 1 (Left Monitor) instead of the Primary
                            Screen targetScreen = Screen.AllScreens.OrderBy(s => s.Bounds.X).First();

                            // Example: a left screen at X=-1920 with width 1920 and a target width
                            // of 1024 gives newX = -1920 + (1920 - 1024) / 2 = -1472. If the
                            // target is larger than the screen, the offset becomes negative and
                            // the window reaches past the screen edges.
                            int newX = targetScreen.Bounds.X + (targetScreen.Bounds.Width - targetWidth) / 2; // Center Horizontally
                            int newY = targetScreen.Bounds.Y + (targetScreen.Bounds.Height - targetHeight) / 2; // Center Vertically

                            // SWP_NOZORDER = 0x0004 - Keeps the current Z order
                            NativeMethods.SetWindowPos(hWnd, IntPtr.Zero, newX, newY, targetWidth, targetHeight, 0x0004);

                            Log(LogLevel.Info, $"[FOCUS] Rescued collapsed window ({currentWidth}x{currentHeight}) to Left Monitor Center.");
                        }

                        // Returning false ends enumeration for this thread, and found stops the
                        // outer loop from visiting the process's remaining threads.
                        found = true;
                        return false; // Stop looking once found
                    }, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the method returns normally to the caller.
                Log(LogLevel.Error, $"Focus Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the main MenuStrip and rebuilds all four top-level menus, applying the dark
        /// colours and renderer. Check states are read from _currentAppSettings as it is when this
        /// runs.
        /// </summary>
        private void InitializeMainMenuStrip()
        {
            // Clear existing items
            _mainMenuStrip.Items.Clear();

            // Configuración del MenuStrip principal
            _mainMenuStrip.Dock = DockStyle.Top;
            // Black and white match the DarkMenuRenderer used on the account context menu.
            _mainMenuStrip.BackColor = Color.Black;
            _mainMenuStrip.ForeColor = Color.White;
            _mainMenuStrip.Renderer = new DarkMenuRenderer();

            // ------------------------
            // File
            // ------------------------
            var mnuFile = new ToolStripMenuItem("File");
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("Settings", null, BtnOpenSettings_Click));
            // The list is refreshed only when the proxy dialog closes with OK; Cancel leaves the
            // grid as it is.
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("Proxy Management", null, (s, e) => { if (new ProxySettingsForm(_dbManager!).ShowDialog(this) == DialogResult.OK) TriggerRefresh(); }));
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("📦 Create Backup...", null, BtnManualBackup_Click));
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("🔄 Restore from Backup...", null, BtnRestoreBackup_Click));
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("📂 Open Backups Folder", null, (s, e) =>
            {
                // Opens the Backups folder under the application's base directory; any error
                // starting explorer is swallowed and nothing is shown.
                try { System.Diagnostics.Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory + "Backups"); } catch { }
            }));
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("📂 Open AppData Folder", null, (s, e) =>
            {
                // Opens the application's base directory itself, with errors swallowed the same
                // way.
                string path = AppDomain.CurrentDomain.BaseDirectory;
                try { System.Diagnostics.Process.Start("explorer.exe", path); } catch { }
            }));


            _mainMenuStrip.Items.Add(mnuFile);

            // ------------------------
            // Tools
            // ------------------------
            var mnuTools = new ToolStripMenuItem("Tools");

            // Ctrl+A selects every row in the grid through this shortcut.
            var mnuSelectAll = new ToolStripMenuItem("Select All", null, (s, e) => dgvProcesses.SelectAll())
            { ShortcutKeys = Keys.Control | Keys.A };
            mnuTools.DropDownItems.Add(mnuSelectAll);
            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            // Pause Autostart Action
            _tsmiPauseAutoStart.Text = "Pause Auto-Starting (+30 Mins)";
            // The click only calls TogglePauseAutoStart; the item's text is kept up to date by
            // UpdatePauseUI.
            _tsmiPauseAutoStart.Click += (s, e) => TogglePauseAutoStart();
            mnuTools.DropDownItems.Add(_tsmiPauseAutoStart);

            // --- Start with Windows ---
            var tsmiStartWithWindows = new ToolStripMenuItem("Start with Windows")
            {
                Name = "tsmiStartWithWindows",
                CheckOnClick = true,
                Checked = _currentAppSettings.StartWithWindows
            };
            // Checked is set in the initializer before this handler is attached, so building the
            // menu does not save or change the startup state. Only a user click saves the setting
            // and then applies it.
            tsmiStartWithWindows.CheckedChanged += (s, e) =>
            {
                _currentAppSettings.StartWithWindows = tsmiStartWithWindows.Checked;
                SettingsManager.Save(_currentAppSettings);
                ApplyRunAtStartupState(tsmiStartWithWindows.Checked);
            };
            mnuTools.DropDownItems.Add(tsmiStartWithWindows);

            // --- Global Taskbar Flash Toggle ---
            var tsmiDisableFlashing = new ToolStripMenuItem("Disable Taskbar Flashing (Global)")
            {
                Name = "tsmiDisableFlashing",
                CheckOnClick = true,
                Checked = _currentAppSettings.DisableTaskbarFlashing
            };
            tsmiDisableFlashing.CheckedChanged += (s, e) => {
                _currentAppSettings.DisableTaskbarFlashing = tsmiDisableFlashing.Checked;
                SettingsManager.Save(_currentAppSettings);
                ApplyTaskbarFlashingState(_currentAppSettings.DisableTaskbarFlashing);
            };
            mnuTools.DropDownItems.Add(tsmiDisableFlashing);
            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            mnuTools.DropDownItems.Add(new ToolStripMenuItem("Kill All Bots", null, (s, e) => KillAllBots()));
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("Restart All Running Bots", null, (s, e) =>
            {
                // A bot counts as running when its state is anything other than Stopped; a null
                // _filteredEntries gives a null list.
                var running = _filteredEntries?.Where(x =>
                    AutomationManager.GetState(x.Account.username, x.Account.server) != MibeFen.Models.WindowState.Stopped
                ).ToList();

                // Nothing is sent when no bot is running. The restart task is not awaited, so the
                // menu returns at once.
                if (running != null && running.Count > 0)
                    _ = AutomationManager.ProcessRequestsAsync(running, AccountAction.Restart, 0, _currentAppSettings);
            }));
            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            // --- MANUAL WIN7 COMPATIBILITY SCANNER ---
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("Set Windows 7 Compatibility on all bots", null, (s, e) =>
            {
                // showMessage: true is passed because this run is started by the user from the
                // menu.
                ApplyCompatibilityToAllBots(showMessage: true);
            }));
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("🛠️ Repair Future Timestamps", null, (s, e) => RepairFutureTimestamps()));

            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            var tsmiSyncFlash = new ToolStripMenuItem("🔄 Sync Flash Data to Flash Player");
            tsmiSyncFlash.Click += FlashConfigSync_Click;
            mnuTools.DropDownItems.Add(tsmiSyncFlash);
            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            var tsmiLockFlashSettings = new ToolStripMenuItem("🔒 Lock Flash Local Storage (settings.sol)");
            // Folder holding the player's global settings.sol under the roaming AppData folder.
            string _flashSysDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Macromedia\Flash Player\macromedia.com\support\flashplayer\sys\#local");
            string flashSysSolPath = Path.Combine(_flashSysDir, "settings.sol");
            string flashSysSxxPath = Path.Combine(_flashSysDir, "settings.sxx");

            // The item starts checked only if settings.sol exists and has the ReadOnly attribute;
            // a missing file leaves it unchecked.
            if (File.Exists(flashSysSolPath))
            {
                var attr = File.GetAttributes(flashSysSolPath);
                tsmiLockFlashSettings.Checked = (attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            }
            // Changing the lock and updating the check mark are left to
            // TsmiLockFlashSettings_Click.
            tsmiLockFlashSettings.Click += TsmiLockFlashSettings_Click;
            mnuTools.DropDownItems.Add(tsmiLockFlashSettings);
            // --- Always Use Latest Autopilot ---
            var tsmiAlwaysUseLatestAutopilot = new ToolStripMenuItem("Always use latest Autopilot")
            {
                Name = "tsmiAlwaysUseLatestAutopilot",
                CheckOnClick = true,
                Checked = _currentAppSettings.AlwaysUseLatestAutopilot
            };

            // With CheckOnClick set, ToolStripMenuItem toggles Checked before it raises Click, so
            // the value read here is already the new one.
            tsmiAlwaysUseLatestAutopilot.Click += (s, e) =>
            {
                Log(LogLevel.Info, "[SYSTEM] Autopilot preference changed by user.");
                _currentAppSettings.AlwaysUseLatestAutopilot = tsmiAlwaysUseLatestAutopilot.Checked;
                SettingsManager.Save(_currentAppSettings);
                UpdateAutopilotColumnVisibility();
            };

            mnuTools.DropDownItems.Add(tsmiAlwaysUseLatestAutopilot);

            // --- AUTO-ADD ACCOUNTS OVERRIDE ---
            var tsmiAutoAdd = new ToolStripMenuItem("🤖 Auto-Add Discovered Accounts")
            {
                Name = "tsmiAutoAdd",
                Checked = _currentAppSettings.EnableAutoAddAccounts,
                Enabled = true
            };
            // This item has no CheckOnClick, so the handler flips Checked itself before saving it.
            tsmiAutoAdd.Click += (s, e) => {
                tsmiAutoAdd.Checked = !tsmiAutoAdd.Checked;
                _currentAppSettings.EnableAutoAddAccounts = tsmiAutoAdd.Checked;
                SettingsManager.Save(_currentAppSettings);
            };
            mnuTools.DropDownItems.Add(tsmiAutoAdd);

            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            mnuTools.DropDownItems.Add(new ToolStripMenuItem("Set Alliance Based Prepends", null, (s, e) => { using (var f = new PrependDialog()) f.ShowDialog(this); RefreshGridCustomNotes(); }));
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("Reset Prepends", null, (s, e) => ResetPrepends()));
            mnuTools.DropDownItems.Add(new ToolStripSeparator());

            // --- HOSTS ROUTER BUTTON ---
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("🛠️ Route botfather.local (Requires Admin)", null, btnAddHostsEntry_Click));
            mnuTools.DropDownItems.Add(new ToolStripMenuItem("🌍 Open LAN Access (Requires Admin)", null, btnOpenLanAccess_Click));

            var tsmiKeepAlive = new ToolStripMenuItem("🛡️ Enable 15-Minute Watchdog")
            {
                Name = "tsmiKeepAlive",
                Checked = _currentAppSettings.EnableKeepAliveTask,
                Enabled = true
            };
            // CheckOnClick is not set and this handler does not flip Checked, so
            // UpdateKeepAliveTask gets the item's check state as it was before the click.
            tsmiKeepAlive.Click += (s, e) => UpdateKeepAliveTask(tsmiKeepAlive.Checked);
            mnuTools.DropDownItems.Add(tsmiKeepAlive);

            // --- SEPARATE DAILY REBOOT ITEM ---
            var tsmiDailyReboot = new ToolStripMenuItem($"🔄 Enable Daily PC Reboot ({_currentAppSettings.DailyRebootTime})")
            {
                Name = "tsmiDailyReboot",
                Checked = _currentAppSettings.EnableDailyReboot,
                Enabled = true
            };
            // Like the watchdog item, the state before the click is passed on. The label's reboot
            // time is fixed when the menu is built.
            tsmiDailyReboot.Click += (s, e) => UpdateDailyRebootTask(tsmiDailyReboot.Checked);
            mnuTools.DropDownItems.Add(tsmiDailyReboot);

            // Add Tools menu to MainMenuStrip
            _mainMenuStrip.Items.Add(mnuTools);
            // ------------------------
            // View
            // ------------------------
            var mnuView = new ToolStripMenuItem("View");
            mnuView.DropDownItems.Add(new ToolStripMenuItem("Latest Debug Log", null, (s, e) => LogForm.Instance.ShowAndScroll()));
            mnuView.DropDownItems.Add(new ToolStripSeparator());
            mnuView.DropDownItems.Add(new ToolStripMenuItem("Refresh Account List", null, (s, e) => TriggerRefresh()));
            _mainMenuStrip.Items.Add(mnuView);

            // ------------------------
            // Help
            // ------------------------
            var mnuHelp = new ToolStripMenuItem("Help");
            // silentIfUpToDate: false means a manual check also reports when no update is found.
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Check for Updates", null, async (s, e) => await CheckForUpdatesAsync(silentIfUpToDate: false)));

            // Beta Updates Toggle
            var tsmiBetaUpdates = new ToolStripMenuItem("Download Beta Updates")
            {
                Name = "tsmiBetaUpdates",
                CheckOnClick = true,
                Checked = _currentAppSettings.EnableBetaUpdates
            };
            // Only saves the preference; nothing else is re-run here.
            tsmiBetaUpdates.CheckedChanged += (s, e) => {
                _currentAppSettings.EnableBetaUpdates = tsmiBetaUpdates.Checked;
                SettingsManager.Save(_currentAppSettings);
            };
            mnuHelp.DropDownItems.Add(tsmiBetaUpdates);

            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Revert to Last Stable Build...", null, async (s, e) =>
            {
                // Nothing happens unless the user answers Yes.
                if (MessageBox.Show("This will roll back the application to the last stable release.\nThe app will restart.\n\nContinue?", "Confirm Rollback", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    await UpdateService.CheckForUpdatesAsync(_currentAppSettings, _currentVersionString);
                    // The update check is awaited first, so LatestStableVersion is read only after
                    // it completes, and that version is then downloaded.
                    await UpdateService.DownloadUpdateAsync(UpdateService.LatestStableVersion.ToString(), this);
                }
            }));

            mnuHelp.DropDownItems.Add(new ToolStripSeparator());
            // If there is no local changelog, a download starts in the background without waiting,
            // and the form is shown at once.
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Version History", null, (s, e) => { if (!_changelogForm.CheckExists()) Task.Run(() => DownloadChangelogSilent()); _changelogForm.DisplayChangelog(); }));
            mnuHelp.DropDownItems.Add(new ToolStripSeparator());
            // HasDonated is set and saved only when the dialog returns OK, and the donate button's
            // visibility is checked again after that.
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Support NEAT Botfather", null, (s, e) => { if (new DonateForm().ShowDialog(this) == DialogResult.OK) { _currentAppSettings.HasDonated = true; SettingsManager.Save(_currentAppSettings); CheckDonateButtonVisibility(); } }));
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("About The NEAT Botfather", null, (s, e) => { new AboutForm(_currentVersionString, UpdateService.LatestStableVersion).ShowDialog(this); }));
            _mainMenuStrip.Items.Add(mnuHelp);

            // Assign MenuStrip
            MainMenuStrip = _mainMenuStrip;

            // The strip is added to Controls only if it is not already there, so rebuilding the
            // menus does not add it twice.
            if (!Controls.Contains(_mainMenuStrip))
                Controls.Add(_mainMenuStrip);
        }

        /// <summary>
        /// Applies the dark header and row styles and switches the grid to virtual mode. Cell
        /// values are then supplied by DgvProcesses_CellValueNeeded instead of data binding. It
        /// also makes sure no row looks selected after binding or after a click on empty space.
        /// </summary>
        private void SetupGridVisuals()
        {
            dgvProcesses.ScrollBars = ScrollBars.Both;
            dgvProcesses.AutoGenerateColumns = false;
            dgvProcesses.RowHeadersVisible = false;
            dgvProcesses.EnableHeadersVisualStyles = false;


            // Configuración visual última
            dgvProcesses.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            dgvProcesses.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvProcesses.ColumnHeadersDefaultCellStyle.Font = new Font(dgvProcesses.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
            dgvProcesses.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.Black;

            dgvProcesses.DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#242424");
            dgvProcesses.DefaultCellStyle.ForeColor = Color.White;
            dgvProcesses.DefaultCellStyle.Font = new Font(dgvProcesses.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
            dgvProcesses.DefaultCellStyle.SelectionBackColor = Color.Black;
            dgvProcesses.DefaultCellStyle.SelectionForeColor = Color.White;

            dgvProcesses.AlternatingRowsDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#2C2C2C");
            dgvProcesses.AlternatingRowsDefaultCellStyle.ForeColor = Color.White;
            dgvProcesses.AlternatingRowsDefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#050505");

            // In virtual mode the grid asks CellValueNeeded for every visible cell instead of
            // holding the values itself.
            dgvProcesses.VirtualMode = true; // Turbo-Boost Grid Performance
            dgvProcesses.DataSource = null; // Let the existing grid logic handle the settings

            SetupDataGridViewColumns();

            // Must be attached after the columns are set up, because the handler answers by column
            // and row index.
            dgvProcesses.CellValueNeeded += DgvProcesses_CellValueNeeded;

            // After each binding pass, selection and the current cell are cleared so no row stays
            // highlighted.
            dgvProcesses.DataBindingComplete += (s, e) =>
            {
                dgvProcesses.ClearSelection();
                dgvProcesses.CurrentCell = null;
            };

            // NUEVO: Desmarcar al hacer clic en espacio vacío
            dgvProcesses.MouseDown += (s, e) =>
            {
                // HitTestType.None means the click landed outside any cell, header or scrollbar,
                // and only then is the selection cleared.
                var hit = dgvProcesses.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.None)
                {
                    dgvProcesses.ClearSelection();
                    dgvProcesses.CurrentCell = null;
                }
            };
        }

        /// <summary>
        /// Steps the pause through 30, 60 and 90 minutes, then turns it off. With no active pause
        /// it starts 30 minutes and unchecks auto-start. With 20 minutes left it resets to 60, with
        /// 45 left to 90, and with 75 left it clears the pause and checks auto-start again.
        /// </summary>
        public void TogglePauseAutoStart()
        {
            if (AutoStartResumeTime.HasValue && AutoStartResumeTime.Value > DateTime.Now)
            {
                double currentMins = (AutoStartResumeTime.Value - DateTime.Now).TotalMinutes;
                // Each step is measured from now, not added to the time that remains.
                if (currentMins <= 30) AutoStartResumeTime = DateTime.Now.AddMinutes(60);
                else if (currentMins <= 60) AutoStartResumeTime = DateTime.Now.AddMinutes(90);
                else { AutoStartResumeTime = null; _chkEnableAutoStart.Checked = true; }
            }
            else
            {
                // This branch also runs when a pause has already run out, because only a future
                // resume time counts as active.
                AutoStartResumeTime = DateTime.Now.AddMinutes(30);
                _chkEnableAutoStart.Checked = false;
            }
            UpdatePauseUI();
        }

        /// <summary>
        /// Shows the remaining pause time on the button and the Tools menu item. It is also the
        /// place where an expired pause is cleared and auto-start is turned back on.
        /// </summary>
        private void UpdatePauseUI()
        {
            if (AutoStartResumeTime.HasValue && AutoStartResumeTime.Value > DateTime.Now)
            {
                TimeSpan remaining = AutoStartResumeTime.Value - DateTime.Now;
                // TotalMinutes is cut to whole minutes: 5 min 7.9 s shows as "Paused 05:07", and
                // 125 minutes shows as "125:00".
                int remainingMinutes = (int)remaining.TotalMinutes;
                _btnPauseAutoStart.Text = $"Paused {remainingMinutes:D2}:{remaining.Seconds:D2}";
                _btnPauseAutoStart.BackColor = Color.DarkOrange;
                _btnPauseAutoStart.ForeColor = Color.Black;

                _tsmiPauseAutoStart.Text = $"Paused {remainingMinutes:D2}:{remaining.Seconds:D2} (+30 Mins)";
            }
            else
            {
                // A resume time that has passed is cleared here, and auto-start is checked again
                // if it was off.
                if (AutoStartResumeTime.HasValue)
                {
                    AutoStartResumeTime = null;
                    if (!_chkEnableAutoStart.Checked) _chkEnableAutoStart.Checked = true;
                }
                _btnPauseAutoStart.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
                _btnPauseAutoStart.ForeColor = System.Drawing.Color.White;
                _btnPauseAutoStart.Text = "Pause Auto Start";
                _tsmiPauseAutoStart.Text = "Pause Auto-Starting (+30 Mins)";
            }
        }

        /// <summary>
        /// Pauses auto-start for the given number of minutes when called from any thread, by
        /// re-entering itself on the UI thread with a blocking Invoke.
        /// </summary>
        public void PauseAutostart(int minutes)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => PauseAutostart(minutes)));
                return;
            }

            var newResumeTime = DateTime.Now.AddMinutes(minutes);
            // An existing pause is only made longer, never shorter: with 40 minutes left, a
            // 10-minute request leaves the resume time as it is.
            if (!AutoStartResumeTime.HasValue || newResumeTime > AutoStartResumeTime.Value)
            {
                AutoStartResumeTime = newResumeTime;
            }

            // The disabled state is written to _currentAppSettings and saved through _dbManager
            // only when auto-start was on, so repeat calls do not save again.
            if (_chkEnableAutoStart.Checked)
            {
                _chkEnableAutoStart.Checked = false;
                _currentAppSettings.EnableAutoStart = false;
                if (_dbManager != null) _dbManager.SaveAppSettings(_currentAppSettings);
            }

            UpdatePauseUI();
            Log(LogLevel.Info, $"[API] Autostart remotely paused for {minutes} minutes via Web Dashboard.");
        }

        /// <summary>
        /// Reloads settings after the web dashboard changes them, re-entering on the UI thread when
        /// called from elsewhere.
        /// </summary>
        public void SyncSettingsFromWeb()
        {
            // Runs on a background thread, so we must invoke to the UI thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(SyncSettingsFromWeb));
                return;
            }

            // _currentAppSettings is replaced with a freshly loaded object, falling back to
            // default settings if Load returns null. Log level and file logging are then applied
            // from that object.
            _currentAppSettings = SettingsManager.Load() ?? new AppSettings();
            UpdateUIFromSettings();
            FileLogger.MinimumLogLevel = _currentAppSettings.LogLevelToStore;
            FileLogger.EnableFileLogging = _currentAppSettings.EnableFileLogging;

            Log(LogLevel.Info, "[API] Live settings synchronized with Web Dashboard.");
        }

        /// <summary>
        /// Shows the alliance and note columns only when at least one filtered account has
        /// Autopilot on. When the form is not minimized or maximized, it also widens the client
        /// area so all visible columns fit.
        /// </summary>
        private void UpdateAutopilotColumnVisibility()
        {
            if (_filteredEntries == null) return;

            // Any() is false for an empty list, so the columns are hidden when no accounts are
            // shown.
            bool anyAutopilotOn = _filteredEntries.Any(a => a.Autopilot);

            if (dgvProcesses.Columns.Contains("colAlliance")) dgvProcesses.Columns["colAlliance"].Visible = anyAutopilotOn;
            if (dgvProcesses.Columns.Contains("colNeatoNote")) dgvProcesses.Columns["colNeatoNote"].Visible = anyAutopilotOn; // Hide in normal mode

            if (dgvProcesses.Columns.Contains("colNotes"))
            {
                // AllCells in normal mode so it hugs the text exactly; fixed width when autopilot is on
                dgvProcesses.Columns["colNotes"].AutoSizeMode = anyAutopilotOn ? DataGridViewAutoSizeColumnMode.NotSet : DataGridViewAutoSizeColumnMode.AllCells;
                // With autopilot on, auto-sizing is turned off and the notes column gets a fixed
                // 200 px width.
                if (anyAutopilotOn) dgvProcesses.Columns["colNotes"].Width = 200;
            }

            // UI REFLOW: Calculate required width to fit all columns perfectly
            if (WindowState == FormWindowState.Normal)
            {
                // Width is built from 20 px outer margin, 20 px gap, the grid's columns plus
                // scrollbar, and the sidebar width.
                int requiredWidth = 0;

                // 1. Outer Margins
                requiredWidth += 20;

                // 2. Sidebar Width (or default 220 if hidden initially)
                int sidebarWidth = (_panelRight != null && _panelRight.Visible) ? _panelRight.Width : 220;
                // When the sidebar is hidden or null, 220 px is assumed for it, so there is room
                // once it is shown.
                requiredWidth += 20; // Spacing between grid and sidebar

                // 3. Sum of Visible Ungrouped Columns
                int gridWidth = 0;
                if (dgvProcesses.RowHeadersVisible) gridWidth += dgvProcesses.RowHeadersWidth;

                foreach (DataGridViewColumn col in dgvProcesses.Columns)
                {
                    // Fill columns have no set width of their own, so their MinimumWidth is
                    // counted, or 150 px when that is 0.
                    if (col.Visible && col.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                        gridWidth += col.Width;
                    else if (col.Visible && col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                        gridWidth += (col.MinimumWidth > 0 ? col.MinimumWidth : 150);
                }
                // A vertical scrollbar is always counted, whether or not one is showing.
                gridWidth += SystemInformation.VerticalScrollBarWidth;

                requiredWidth += gridWidth + sidebarWidth;

                // Minimum client width
                int minWidth = 950;
                // Example: columns totalling 600 px plus a Fill column with no minimum (150) and a
                // 17 px scrollbar give 767. Then 20 + 20 + 767 + 220 = 1027, which is above 950,
                // so 1027 is used.
                int finalWidth = Math.Max(requiredWidth, minWidth);

                // The form is only ever made wider here, never narrower; the height is not
                // changed.
                if (this.ClientSize.Width < finalWidth)
                {
                    this.ClientSize = new Size(finalWidth, this.ClientSize.Height);
                }

                // Force the grid to redistribute columns (fill empty space)
                dgvProcesses.Refresh();

                // Logs the computed width even when the form was already wide enough and was not
                // resized.
                Log(LogLevel.Debug, $"UI Reflow: Final Client Width: {finalWidth}px", "UI");
            }
        }
    }
}
