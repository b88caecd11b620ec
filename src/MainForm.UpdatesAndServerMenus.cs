using System;
using System.IO;
using System.Text;

using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;
using MibeFen.UI;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        public static string VerifiedUserName { get; set; } = "";
        public static HashSet<string> VerifiedModules { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static DateTime? AutoStartResumeTime = null;

        public void PerformMassAction(string action, bool suppressPrompt = false)
        {
            // Only rows with a positive process id count as active, so with none the method
            // returns without prompting.
            var targets = _processEntriesBindingList.Where(p => p.ProcessId.HasValue && p.ProcessId.Value > 0).ToList();
            if (!targets.Any()) return;
            string actionVerb = action == "Kill" ? "stop" : "restart";

            if (suppressPrompt || MessageBox.Show($"Are you sure you want to {actionVerb} {targets.Count} active bots?", $"Confirm Mass {action}", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Only the stop action pauses autostart, and it does so before any process is
                // killed.
                if (action == "Kill") PauseAutostart(30);

                foreach (var p in targets)
                {
                    // Both actions kill first; restart then launches the same entry again.
                    if (p.ProcessId.HasValue) _monitorService?.KillProcessById(p.ProcessId.Value);
                    if (action == "Kill")
                    {
                        p.Status = "Stopped (Manual)";
                        // The note is replaced only while it still reads "Launching...", so other
                        // notes survive a manual stop.
                        if (p.NEATO_Note == "Launching...")
                        {
                            // Fall back to "never" if the timestamp is missing
                            string lastSeen = p.LastSeen?.ToString() ?? "never";
                            p.NEATO_Note = "Stopped. Last seen: " + lastSeen;
                        }
                        _dbManager?.UpdateAccount(p);
                    }
                    else if (action == "Restart")
                    {
                        _monitorService?.LaunchProcess(p);
                    }
                }
                // One sync runs after the whole batch rather than one per process.
                RefreshDbSync();
            }
        }

        public async Task<bool> CheckForUpdatesAsync(bool silentIfUpToDate = true)
        {
            // Only silent checks wait two seconds before querying; a check the user asks for runs
            // at once.
            if (silentIfUpToDate) await Task.Delay(2000);

            try
            {
                var isNewUpdateAvailable = await UpdateService.CheckForUpdatesAsync(_currentAppSettings, _currentVersionString);

                // The beta version is compared only when beta updates are enabled, and it is shown
                // only if it is strictly newer than the stable one; otherwise the stable version
                // is the target.
                Version? relevantLatest = (_currentAppSettings.EnableBetaUpdates && UpdateService.LatestBetaVersion > UpdateService.LatestStableVersion)
                    ? UpdateService.LatestBetaVersion
                    : UpdateService.LatestStableVersion;

                Version currentVersion = Version.Parse(_currentVersionString);

                // Invoke needs a live window handle, so the label is left alone when the form is
                // gone or not yet created.
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    this.Invoke((MethodInvoker)(() => {
                        bool isBeta = (currentVersion.Revision >= 0 ? currentVersion.Revision : currentVersion.Build) % 2 == 0;
                        string buildType = isBeta ? "[BETA]" : "[STABLE]";

                        if (isNewUpdateAvailable == true)
                        {
                            _lblVersion.ForeColor = Color.Yellow;
                            _lblVersion.Text = $"v{currentVersion} {buildType} (v{relevantLatest} Available!)";
                            
                            if (!_updateBlinkTimer.Enabled) 
                            {
                                _updateBlinkTimer.Start();
                            }
                        }
                        else
                        {
                            _lblVersion.ForeColor = Color.LimeGreen;
                            if (_updateBlinkTimer.Enabled) _updateBlinkTimer.Stop();
                            _lblVersion.Visible = true;

                            // A local version newer than the published one is labelled "(dev)"
                            // rather than plain up to date.
                            if (currentVersion > relevantLatest)
                            {
                                _lblVersion.Text = $"v{currentVersion} {buildType} (dev)";
                            }
                            else
                            {
                                _lblVersion.Text = $"v{currentVersion} {buildType}";
                            }
                        }
                    }));
                }

                if (!silentIfUpToDate)
                {
                    // Anything other than false here means an update is available, and it is
                    // offered for download only on a check the user asked for.
                    if (isNewUpdateAvailable == false) MessageBox.Show("You are running the latest version.", "Up to Date", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else if (MessageBox.Show($"Update v{relevantLatest} found!\n\nWould you like to download and install it now?", "Update Available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        await UpdateService.DownloadUpdateAsync(relevantLatest!.ToString(), this);
                }

                return isNewUpdateAvailable;
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    this.Invoke((MethodInvoker)(() => { _lblVersion.ForeColor = Color.Gray; _lblVersion.Text = $"v{_currentVersionString} (Offline)"; }));
                }

                if (!silentIfUpToDate) MessageBox.Show("Update check failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed check also returns false, so callers cannot tell "offline" from "up to
                // date"; only the grey label shows the difference.
                return false; // Failed to check, default to false
            }
        }


        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.ActiveControl = _txtNewAccountName;
            if (dgvProcesses.RowCount > 0)
            {
                // ClearSelection leaves a current cell, so it is cleared as well; no row then
                // appears selected when the form first shows.
                dgvProcesses.ClearSelection();
                dgvProcesses.CurrentCell = null;
            }
        }

        // --- OMNI-NET STARTUP CHECK ---

        private async Task PerformStartupKeyCheck()
        {
            // With no key there is no network call, and the UI falls back to the free state.
            if (string.IsNullOrWhiteSpace(_currentAppSettings!.NEATOKey))
            {
                UpdateLicenseUI(string.Empty);
                return;
            }

            try
            {
                Log(LogLevel.Info, $"[Startup] Requesting Omni-Net Clearance via licensing.example...");
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "MibeFen");
                    string url = $"https://licensing.example/wp-json/licensing/v1/verify?neatokey={Uri.EscapeDataString(_currentAppSettings!.NEATOKey)}";

                    string jsonResponse = await client.GetStringAsync(url);

                    using var doc = JsonDocument.Parse(jsonResponse);
                    var root = doc.RootElement;

                    // A denial is turned into an exception so the catch block resets the licence
                    // state and modules the same way as a network failure.
                    if (root.TryGetProperty("code", out var codeProp) && codeProp.GetString() == "unauthorized")
                        throw new Exception(root.TryGetProperty("message", out var msgProp) ? (msgProp.GetString() ?? "Denied") : "Access Denied.");

                    // GetProperty throws if a field is missing, so an incomplete response is also
                    // treated as a denied clearance.
                    string vUser = root.GetProperty("VerifiedUser").GetString() ?? "";
                    string vModules = root.GetProperty("Modules").GetString() ?? "";
                    string vIp = root.GetProperty("VerifiedIP").GetString() ?? "";

                    // Modules are replaced, not merged. The set ignores case, so "a, B ,,b" yields
                    // {a, B}, a count of 2.
                    VerifiedModules.Clear();
                    if (!string.IsNullOrWhiteSpace(vModules))
                    {
                        foreach (var mod in vModules.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) VerifiedModules.Add(mod.Trim());
                    }

                    Log(LogLevel.Info, $"[Startup] Clearance Granted. IP: {vIp} | Modules: {VerifiedModules.Count}");
                    UpdateLicenseUI(vUser);
                    // This call is not awaited, and the "devuser" match ignores case.
                    if (!string.Equals(vUser, "devuser", StringComparison.OrdinalIgnoreCase)) _notificationService!.FireStartupTelemetryAsync(vUser);
                    else Log(LogLevel.Info, $"[Startup] Dev Mode Detected: Telemetry suppressed.");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"[Startup] Omni-Net Clearance Denied: {ex.Message}");
                UpdateLicenseUI(string.Empty);
                VerifiedModules.Clear();
                MessageBox.Show($"Omni-Net Verification Failed:\n{ex.Message}", "Clearance Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }


        private void BuildViewDataMenus(MenuStrip mainMenuStrip)
        {
            mainMenuStrip.ShowItemToolTips = true;

            // Removing earlier server menus first lets this method be called again without
            // creating duplicates.
            var staleMenus = mainMenuStrip.Items.Cast<ToolStripItem>()
                                          .Where(i => i.Name != null && i.Name.StartsWith("ServerMenu_"))
                                          .ToList();
            foreach (var stale in staleMenus) mainMenuStrip.Items.Remove(stale);

            string dataDir = AppPaths.Data;
            if (!Directory.Exists(dataDir)) return;

            var serverFiles = Directory.GetFiles(dataDir, "server_*_data.db");
            if (serverFiles.Length == 0) return;

            // Server menus go just before Help if it exists, otherwise before the last item, and
            // keep file order because the index advances after each insert.
            int insertIndex = mainMenuStrip.Items.Count - 1;
            for (int i = 0; i < mainMenuStrip.Items.Count; i++)
            {
                // The ampersand is stripped so a mnemonic caption like "&Help" still matches.
                if (mainMenuStrip.Items[i].Text.Replace("&", "").Equals("Help", StringComparison.OrdinalIgnoreCase))
                {
                    insertIndex = i;
                    break;
                }
            }

            foreach (var file in serverFiles)
            {
                // For example, "server_eu1_data.db" gives "eu1".
                string serverName = Path.GetFileNameWithoutExtension(file).Replace("server_", "").Replace("_data", "");
                // These names are skipped and get no server menu.
                if (new[] { "proxies", "settings", "system", "api", "ui", "images", "scripts", "cron" }.Contains(serverName.ToLower())) continue;

                var heartbeat = _dbManager?.GetServerHeartbeat(serverName);
                var config = _dbManager?.GetServerConfig(serverName); 

                string statusIcon = "🔴";
                string hbText = "Last Updated: never";
                if (heartbeat.HasValue)
                {
                    hbText = "Last Updated: " + FormatRelativeTime(heartbeat.Value);
                    double minsDiff = (DateTime.Now - heartbeat.Value).TotalMinutes;
                    // Age thresholds: under 15 minutes is green, under 60 is yellow, anything
                    // older is red; 20 minutes gives yellow.
                    if (minsDiff < 15) statusIcon = "🟢"; else if (minsDiff < 60) statusIcon = "🟡"; else statusIcon = "🔴";
                }

                string maintText = "Last Maintenance: Unknown";
                if (config?.LastMaintenanceTime != null) maintText = "Last Maintenance: " + FormatRelativeTime(config.LastMaintenanceTime);

                var serverMenu = new ToolStripMenuItem($"{statusIcon} {serverName.ToUpper()}")
                {
                    Name = $"ServerMenu_{serverName}",
                    ToolTipText = $"{hbText}\n{maintText}",
                    BackColor = (_serverFilter == serverName) ? Color.FromArgb(64, 64, 64) : Color.Black
                };

                var filterItem = new ToolStripMenuItem($"🔍 ONLY SHOW {serverName.ToUpper()}")
                {
                    Name = $"FilterGrid_{serverName}",
                    CheckState = (_serverFilter == serverName) ? CheckState.Checked : CheckState.Unchecked
                };
                filterItem.Click += (s, e) =>
                {
                    // Clicking the active filter clears it. Because only one server can be
                    // filtered at a time, every server menu's highlight and check mark is then
                    // synced again.
                    _serverFilter = (_serverFilter == serverName) ? null : serverName;
                    foreach (var item in mainMenuStrip.Items)
                    {
                        if (item is ToolStripMenuItem menuItem && menuItem.Name != null && menuItem.Name.StartsWith("ServerMenu_"))
                        {
                            string sName = menuItem.Name.Replace("ServerMenu_", "");
                            menuItem.BackColor = (_serverFilter == sName) ? Color.FromArgb(64, 64, 64) : Color.Black;
                            var iFilter = menuItem.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Name == $"FilterGrid_{sName}");
                            if (iFilter != null) iFilter.CheckState = (_serverFilter == sName) ? CheckState.Checked : CheckState.Unchecked;
                        }
                    }
                    UpdateServerHealthUI(serverName); 
                    ApplyGridFilter(_txtNewAccountName!.Text);
                };

                serverMenu.DropDownItems.Add(filterItem);
                serverMenu.DropDownItems.Add(new ToolStripSeparator());

                // WEB INTEGRATIONS
                serverMenu.DropDownItems.Add(CreateDataMenuItem("🌐 Web Dashboard", serverName, "Dashboard"));
                serverMenu.DropDownItems.Add(new ToolStripSeparator());
                serverMenu.DropDownItems.Add(CreateDataMenuItem("👥 Account Data", serverName, "AccountInfo"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("🏘️ City Data", serverName, "Cities"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("⚔️ Hero Data", serverName, "Heroes"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("🤝 Alliance Intel", serverName, "AllianceMembers"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("📜 Tactical Intel", serverName, "Reports"));
                serverMenu.DropDownItems.Add(new ToolStripSeparator());
                serverMenu.DropDownItems.Add(CreateDataMenuItem("📊 Prestige Monitor", serverName, "PrestigeMonitor"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("📈 Market Data", serverName, "Market"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("🗺️ Map Viewer", serverName, "Map"));
                serverMenu.DropDownItems.Add(new ToolStripSeparator());
                serverMenu.DropDownItems.Add(CreateDataMenuItem("📡 C2 Configuration", serverName, "CommandControl"));
                serverMenu.DropDownItems.Add(CreateDataMenuItem("⚡ Command Dispatcher", serverName, "Dispatcher"));

                mainMenuStrip.Items.Insert(insertIndex, serverMenu);
                insertIndex++;
            }
        }

        private void RefreshServerMenuBackgrounds(MenuStrip mainMenuStrip)
        {
            foreach (ToolStripItem item in mainMenuStrip.Items)
            {
                if (item.Name != null && item.Name.StartsWith("ServerMenu_"))
                {
                    string sName = item.Name.Replace("ServerMenu_", "");
                    item.BackColor = (_serverFilter == sName) ? Color.FromArgb(64, 64, 64) : Color.Black;
                }
            }
        }

        private ToolStripMenuItem CreateDataMenuItem(string label, string server, string type)
        {
            // Create the menu item first so it's in scope for all lambdas
            var item = new ToolStripMenuItem(label);
            // This reflects the licence at build time; RefreshPremiumMenus changes it later.
            bool isLicensed = !string.IsNullOrWhiteSpace(VerifiedUserName);
            item.Enabled = isLicensed;

            item.Click += (s, e) =>
            {
                string baseUrl = "http://localhost:8025";
                // Web URLs use the lower-case name, while the data viewer form receives the name
                // as given.
                string srv = server.ToLower();
                if (type == "Dashboard") LaunchWebDashboard($"{baseUrl}/{srv}", $"[{srv}] Botfather Dashboard");
                else if (type == "CommandControl") LaunchWebDashboard($"{baseUrl}/{srv}/c2", $"[{srv}] Botfather C2 Configuration");
                else if (type == "Dispatcher") LaunchWebDashboard($"{baseUrl}/{srv}/dispatcher", $"[{srv}] Botfather Dispatcher");
                else if (type == "Market") LaunchWebDashboard($"{baseUrl}/{srv}/market", $"[{srv}] Botfather Markets");
                else if (type == "Map") LaunchWebDashboard($"{baseUrl}/{srv}/map", $"[{srv}] Botfather Map Viewer");
                else if (type == "Reports") LaunchWebDashboard($"{baseUrl}/{srv}/reports", $"[{srv}] Botfather Tactical Reports");
                else new GenericDataViewerForm(_dbManager!, server, type).Show();
            };

            item.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    // Keep the parent drop-downs open so the main menu doesn't collapse while the context menu is shown
                    var parents = new List<ToolStripDropDown>();
                    var parent = item.Owner;
                    // This walks up through every nested drop-down so none of them closes while
                    // the context menu is open; the Closed handler undoes it for the same list.
                    while (parent is ToolStripDropDown dropDown)
                    {
                        dropDown.AutoClose = false;
                        parents.Add(dropDown);
                        parent = dropDown.OwnerItem?.Owner;
                    }

                    var contextMenu = new ContextMenuStrip();
                    var safeOpenItem = new ToolStripMenuItem("🛠️ Safe Open in DB Browser (SQL Mode)");
                    safeOpenItem.Click += (sender, args) =>
                    {
                        // Prestige Monitor reads the map database; types without their own file
                        // use the main data database.
                        string dbName = type == "Market" ? $"server_{server.ToLower()}_market.db" :
                                        type == "Map" ? $"server_{server.ToLower()}_map.db" :
                                        type == "PrestigeMonitor" ? $"server_{server.ToLower()}_map.db" : 
                                        type == "Reports" ? $"server_{server.ToLower()}_reports.db" :
                                        $"server_{server.ToLower()}_data.db";

                        string sourceFile = Path.Combine(AppPaths.Data, dbName);
                        // A temporary copy is opened so the viewer never holds the live file.
                        // Opening the same database twice within one second reuses the name and
                        // overwrites the earlier copy.
                        string safeCopyFile = Path.Combine(Path.GetTempPath(), $"SafeView_{Path.GetFileNameWithoutExtension(dbName)}_{DateTime.Now:HHmmss}.db");

                        try
                        {
                            if (File.Exists(sourceFile))
                            {
                                File.Copy(sourceFile, safeCopyFile, true);
                                // The shell opens the copy with whatever program is associated
                                // with .db files.
                                Process.Start(new ProcessStartInfo { FileName = safeCopyFile, UseShellExecute = true });
                                Log(LogLevel.Info, $"[SQL SafeView] Opened temporary copy of {dbName}");
                            }
                            else MessageBox.Show($"Database file not found:\n{sourceFile}", "Missing File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch (Exception ex) { MessageBox.Show($"Error opening SQL view: {ex.Message}"); }
                    };

                    contextMenu.Items.Add(safeOpenItem);
                    contextMenu.Closed += (sender, args) =>
                    {
                        // Restore parent menus auto-closing once the context menu finishes
                        foreach (var p in parents) p.AutoClose = true;
                    };

                    contextMenu.Show(Cursor.Position);
                }
            };

            return item;
        }

        private void UpdateLicenseUI(string? userName)
        {
            // The static name is set even when the form has no handle yet, so menus built later
            // still see it; null is stored as given.
            VerifiedUserName = userName!;
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.Invoke((MethodInvoker)(() => {
                    bool isLicensed = !string.IsNullOrWhiteSpace(userName);
                    string uiStr = isLicensed ? $"Licensed to: {userName}!" : "[Free Version]";
                    string adminStr = TaskSchedulerService.IsRunningAsAdmin() ? "The NEAT Botfather [🛡️ Administrator]" : "The NEAT Botfather";
                    // The padding pushes the licence text far to the right in the title bar.
                    this.Text = adminStr.PadRight(150) + uiStr;
                    _lblLicenseStatus.Text = uiStr;
                    _lblLicenseStatus.ForeColor = isLicensed ? Color.Gold : Color.DarkGray;

                    // Re-evaluate all premium menu items dynamically
                    RefreshPremiumMenus();
                }));
            }
        }

        public void RefreshPremiumMenus()
        {
            bool isLicensed = !string.IsNullOrWhiteSpace(VerifiedUserName);
            if (_mainMenuStrip == null) return;

            foreach (var item in _mainMenuStrip.Items)
            {
                if (item is ToolStripMenuItem serverMenu && serverMenu.Name != null && serverMenu.Name.StartsWith("ServerMenu_"))
                {
                    foreach (var sub in serverMenu.DropDownItems)
                    {
                        if (sub is ToolStripMenuItem tsMenu)
                        {
                            tsMenu.Enabled = isLicensed;
                            // This covers every menu item under a server menu, including the grid
                            // filter, so the filter is also disabled while unlicensed; separators
                            // are skipped.
                            tsMenu.ToolTipText = isLicensed ? "" : "Premium Feature - NEATOKey Required";
                        }
                    }
                }
            }
        }

        private void ApplyTaskbarFlashingState(bool disable)
        {
            try
            {
                // 1. Disable Taskbar Button Flashing via Registry
                using (RegistryKey advKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", true))
                {
                    // 0 turns taskbar flashing off and 1 turns it back on.
                    if (advKey != null) advKey.SetValue("TaskbarFlashing", disable ? 0 : 1, RegistryValueKind.DWord);
                }

                // 2. Disable Foreground Window Flashing Globally (Title Bar)
                using (RegistryKey deskKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true))
                {
                    // A count of 1 is written when disabling and 7 when restoring.
                    if (deskKey != null) deskKey.SetValue("ForegroundFlashCount", disable ? 1 : 7, RegistryValueKind.DWord);
                }

                // Notify Windows of the change (SPI_SETFOREGROUNDFLASHCOUNT)
                IntPtr flashCountParam = disable ? (IntPtr)1 : (IntPtr)7;
                NativeMethods.SystemParametersInfo(8197, 0, flashCountParam, 3u);

                Log(LogLevel.Info, $"Global Windows taskbar flashing has been {(disable ? "SUPPRESSED" : "RESTORED")}.", "Settings");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, $"Could not apply global taskbar anti-flash tweaks: {ex.Message}", "Settings");
            }
        }

        private void EnforceWindows7Compatibility(string exePath)
        {
            try
            {
                // A blank or missing path is skipped without logging.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", true))
                {
                    if (key != null)
                    {
                        object? currentValue = key.GetValue(exePath);
                        // The registry is written and logged only when the value differs, so
                        // repeated runs are silent.
                        if (currentValue == null || currentValue.ToString() != "~ WIN7RTM")
                        {
                            key.SetValue(exePath, "~ WIN7RTM");
                            Log(LogLevel.Info, $"Applied Windows 7 Compatibility to: {Path.GetFileName(exePath)}", "CompatibilityManager");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Failed to set compatibility for {exePath}: {ex.Message}", "CompatibilityManager");
            }
        }

        private void ApplyCompatibilityToAllBots(bool showMessage = false)
        {
            var accounts = _dbManager?.GetAllAccounts();
            if (accounts == null) return;

            var paths = accounts.Select(a => a.ExecutablePath).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct().ToList();
            // The default path is added before the second Distinct, so it is not counted twice
            // when an account already uses it. Distinct compares paths case-sensitively.
            if (!string.IsNullOrWhiteSpace(_currentAppSettings!.DefaultExecutablePath)) paths.Add(_currentAppSettings.DefaultExecutablePath);

            int count = 0;
            foreach (var path in paths.Distinct())
            {
                EnforceWindows7Compatibility(path);
                // This counts every path attempted, including ones skipped because the file is
                // missing.
                count++;
            }

            if (showMessage) MessageBox.Show($"Windows 7 Compatibility applied to {count} executable paths.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ApplyRunAtStartupState(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null)
                    {
                        // The path is quoted so a path containing spaces still launches.
                        if (enable)
                            key.SetValue("MibeFen", $"\"{Application.ExecutablePath}\"");
                        else
                            key.DeleteValue("MibeFen", false);
                    }
                }
                Log(LogLevel.Info, $"Start with Windows has been {(enable ? "ENABLED" : "DISABLED")}.", "Settings");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Failed to update Windows Startup registry: {ex.Message}", "Settings", ex);
                MessageBox.Show($"Could not update Windows startup settings.\n\nError: {ex.Message}", "Permission Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UpdateServerHealthUI(string serverName)
        {
            if (_dbManager == null) return;
            var heartbeat = _dbManager.GetServerHeartbeat(serverName);
            Color hbColor; string hbText;
            if (heartbeat == null) { hbColor = Color.Gray; hbText = "Unknown"; }
            else
            {
                double minsDiff = (DateTime.Now - heartbeat.Value).TotalMinutes;
                if (minsDiff < 15) { hbColor = Color.LimeGreen; hbText = "Healthy"; }
                else if (minsDiff < 60) { hbColor = Color.Yellow; hbText = "Delayed"; }
                else { hbColor = Color.Red; hbText = "Offline"; }
            }
            if (lblServerStatus != null) { lblServerStatus.ForeColor = hbColor; lblServerStatus.Text = $"● {serverName.ToUpper()}: {hbText} (Last: {FormatRelativeTime(heartbeat)})"; }
        }

        private string FormatRelativeTime(DateTime? time)
        {
            if (!time.HasValue) return "never";
            // Local times are converted to UTC and times of unspecified kind are taken as UTC, so
            // a stored UTC value without a kind still compares correctly.
            DateTime targetTime = time.Value.Kind == DateTimeKind.Local ? time.Value.ToUniversalTime() : (time.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time.Value, DateTimeKind.Utc) : time.Value);
            TimeSpan diff = DateTime.UtcNow - targetTime;
            // Times in the future show as "just now" instead of a negative age.
            if (diff.TotalSeconds < 0) return "just now";
            if (diff.TotalSeconds < 60) return $"{(int)diff.TotalSeconds} secs ago";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} mins ago";
            if (diff.TotalHours < 24)
            {
                // The minutes are the remainder after whole hours: 2 h 5 min gives "2 hrs 5 mins
                // ago", and 3 h 0 min 40 s gives "3 hrs ago".
                int hours = (int)diff.TotalHours; int mins = diff.Minutes;
                return mins > 0 ? $"{hours} hrs {mins} mins ago" : $"{hours} hrs ago";
            }
            // Days are truncated, so 1.9 days shows "1 day ago".
            int days = (int)diff.TotalDays;
            return days == 1 ? "1 day ago" : $"{days} days ago";
        }


        protected override void Dispose(bool disposing) { if (disposing && (components != null)) { components.Dispose(); } base.Dispose(disposing); }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1424, 561);
            this.Name = "MainForm";
            this.Text = "MibeFen - NeatBot Process Monitor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }
    }
}
