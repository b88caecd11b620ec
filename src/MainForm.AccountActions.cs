using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    /// <summary>The account, menu and refresh handlers that the other MainForm pieces wire up.</summary>
    public partial class MainForm : Form
    {
        private PokeQueueProcessor? _pokeQueueProcessor;
        private ChangelogWindow _changelogForm => new ChangelogWindow(this);

        // Fields that only live in memory while the program runs; RefreshDbSync keeps them when it copies rows from the database.
        private static readonly HashSet<string> RuntimeOnlyFields = new HashSet<string> {
            nameof(ProcessEntry.CpuUsage), nameof(ProcessEntry.MemoryUsage), nameof(ProcessEntry.InternalSessionStartTime),
            nameof(ProcessEntry.LastLaunchAttemptTime), nameof(ProcessEntry.LastLaunchAttemptTimePerProxy), nameof(ProcessEntry.ImportDate),
            nameof(ProcessEntry.DiscoveredProxyValue), nameof(ProcessEntry.DiscoveredNEATOKeyValue), nameof(ProcessEntry.AccountAvatar) };

        private List<ProcessEntry> SelectedEntries()
        {
            return dgvProcesses.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.Index >= 0 && r.Index < _filteredEntries.Count)
                .OrderBy(r => r.Index).Select(r => _filteredEntries[r.Index]).ToList();
        }

        private void BtnAddAccount_Click(object? sender, EventArgs e)
        {
            if (_dbManager == null) return;
            using (var form = new AccountEditForm(null!, _dbManager, _currentAppSettings, _txtNewAccountName.Text.Trim()))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            _txtNewAccountName.Text = "";
            PerformFullRefreshSortAndScroll();
        }

        private void TsmiEditAccount_Click(object? sender, EventArgs e)
        {
            var entry = SelectedEntries().FirstOrDefault();
            if (entry == null || _dbManager == null) return;
            using (var form = new AccountEditForm(entry, _dbManager, _currentAppSettings))
            {
                if (form.ShowDialog(this) == DialogResult.OK) RefreshDbSync();
            }
        }

        private void TsmiStartAccount_Click(object? sender, EventArgs e)
        {
            if (_monitorService == null) return;
            foreach (var entry in SelectedEntries().Where(x => !IsAccountConsideredActive(x)))
                _monitorService.LaunchProcess(entry, null, requestFocus: true);
            RefreshDbSync();
        }

        private void TsmiStopAccount_Click(object? sender, EventArgs e)
        {
            if (_monitorService == null) return;
            foreach (var entry in SelectedEntries().Where(x => x.ProcessId.HasValue))
                _monitorService.KillProcessById(entry.ProcessId!.Value, "Manual");
            RefreshDbSync();
        }

        private void TsmiViewAutopilot_Click(object? sender, EventArgs e)
        {
            var entry = SelectedEntries().FirstOrDefault();
            if (entry != null) LaunchWebDashboard($"http://localhost:8025/{entry.Server}/account?email={Uri.EscapeDataString(entry.Email)}", $"[{entry.Server}] {entry.Email} Autopilot");
        }

        private void TsmiViewMonitorCity_Click(object? sender, EventArgs e)
        {
            var entry = SelectedEntries().FirstOrDefault();
            if (entry != null) LaunchWebDashboard($"http://localhost:8025/monitorcity?server={Uri.EscapeDataString(entry.Server)}&email={Uri.EscapeDataString(entry.Email)}", $"[{entry.Server}] {entry.Email} MonitorCity");
        }

        private void TsmiLoginBrowser_Click(object? sender, EventArgs e)
        {
            var entry = SelectedEntries().FirstOrDefault();
            if (entry != null) LaunchGameClient($"http://{entry.Server}.evony.com/", string.IsNullOrWhiteSpace(entry.Lordname) ? entry.Email : entry.Lordname);
        }

        private void ContextMenuAccountActions_Opening(object? sender, CancelEventArgs e)
        {
            var selected = SelectedEntries();
            bool one = selected.Count == 1;
            tsmiStartAccount.Enabled = selected.Any(x => !IsAccountConsideredActive(x));
            tsmiStopAccount.Enabled = selected.Any(x => x.ProcessId.HasValue);
            tsmiToggleKeepAlive.Enabled = tsmiToggleProxy.Enabled = tsmiToggleAutopilot.Enabled = tsmiDeleteAccount.Enabled = selected.Count > 0;
            tsmiEditAccount.Enabled = tsmiViewAutopilot.Enabled = tsmiViewMonitorCity.Enabled = tsmiLoginBrowser.Enabled = one;
        }

        /// <summary>Shows the accounts whose server matches the server filter and whose name, server, lord, title, alliance or notes contain the text.</summary>
        private void ApplyGridFilter(string filterText)
        {
            string text = (filterText ?? "").Trim();
            _filteredEntries = _processEntriesBindingList
                .Where(p => string.IsNullOrEmpty(_serverFilter) || string.Equals(p.Server, _serverFilter, StringComparison.OrdinalIgnoreCase))
                .Where(p => text.Length == 0 || string.Join(" ", p.Email, p.Server, p.Lordname, p.WindowTitle, p.Alliance, p.Notes).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            dgvProcesses.RowCount = _filteredEntries.Count;
            dgvProcesses.Invalidate();
            UpdateSummaryPanel();
        }

        private void TriggerRefresh() => PerformFullRefreshSortAndScroll();

        /// <summary>Brings the in-memory accounts in line with the database (which the monitor, the HTTP API and the dialogs write), then redraws the grid.</summary>
        private void RefreshDbSync()
        {
            if (_dbManager == null) return;
            _pokeQueueProcessor?.ProcessQueue();
            var stored = _dbManager.GetAllAccounts();
            var ids = new HashSet<long>(stored.Select(a => a.Id));
            foreach (var gone in _processEntriesBindingList.Where(x => !ids.Contains(x.Id)).ToList()) _processEntriesBindingList.Remove(gone);
            var props = typeof(ProcessEntry).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && !RuntimeOnlyFields.Contains(p.Name)).ToList();
            foreach (var account in stored)
            {
                var existing = _processEntriesBindingList.FirstOrDefault(x => x.Id == account.Id);
                if (existing == null) { _processEntriesBindingList.Add(account); continue; }
                foreach (var prop in props)
                {
                    object? value = prop.GetValue(account);
                    if (!Equals(value, prop.GetValue(existing))) prop.SetValue(existing, value);
                }
            }
            ApplyGridFilter(_txtNewAccountName.Text.Trim());
        }

        private void RefreshGridCustomNotes()
        {
            if (_dbManager == null) return;
            var stored = _dbManager.GetAllAccounts().ToDictionary(a => a.Id);
            foreach (var entry in _processEntriesBindingList)
            {
                if (!stored.TryGetValue(entry.Id, out var account)) continue;
                entry.Notes = account.Notes;
                entry.PrependGoals = account.PrependGoals;
                entry.AppendGoals = account.AppendGoals;
            }
            dgvProcesses.Invalidate();
        }

        private void ResetPrepends()
        {
            if (_dbManager == null) return;
            if (MessageBox.Show("Clear the prepend goals file of every account?", "Reset Prepends", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int count = _dbManager.ResetPrepends();
            Log(LogLevel.Info, $"Prepends reset on {count} accounts.");
            RefreshGridCustomNotes();
        }

        private void RepairFutureTimestamps()
        {
            if (_dbManager == null) return;
            int count = _dbManager.RepairFutureTimestamps();
            MessageBox.Show($"Repaired {count} accounts whose timestamps were in the future.", "Repair Future Timestamps", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshDbSync();
        }

        private void KillAllBots() => PerformMassAction("Kill");

        private void BtnOpenSettings_Click(object? sender, EventArgs e)
        {
            if (_dbManager == null || _monitorService == null) return;
            using (var form = new SettingsForm(_currentAppSettings, _dbManager, _monitorService))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            UpdateUIFromSettings();
            monitorTimer.Interval = Math.Max(1000, _currentAppSettings.MonitoringIntervalSeconds * 1000);
            RefreshDbSync();
        }

        private async void BtnManualBackup_Click(object? sender, EventArgs e)
        {
            await BackupService.CreateBackupAsync(_currentAppSettings);
            SettingsManager.Save(_currentAppSettings);
        }

        private async void BtnRestoreBackup_Click(object? sender, EventArgs e)
        {
            string file;
            using (var ofd = new OpenFileDialog { Filter = "Backup archives (*.zip)|*.zip", InitialDirectory = AppPaths.Backups, Title = "Select Backup to Restore" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                file = ofd.FileName;
            }
            if (MessageBox.Show($"Restore {Path.GetFileName(file)}?\n\nAll bots are stopped, the current data is overwritten and Botfather restarts.", "Confirm Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            monitorTimer.Stop();
            var running = _processEntriesBindingList.Where(x => x.ProcessId.HasValue).Select(x => x.ProcessId!.Value).ToList();
            await BackupService.RestoreBackupAsync(file, _currentAppSettings, () =>
            {
                foreach (int pid in running) _monitorService?.KillProcessById(pid, "Restore");
                _cronService?.Stop();
                _reportProcessorService?.Stop();
                _tcpListenerService?.Stop();
                _dbManager?.Dispose();
                SqliteConnection.ClearAllPools();
            });
        }

        private void TsmiLockFlashSettings_Click(object? sender, EventArgs e)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Macromedia\Flash Player\macromedia.com\support\flashplayer\sys\#local");
            string solPath = Path.Combine(dir, "settings.sol");
            if (!File.Exists(solPath))
            {
                MessageBox.Show($"Flash settings file not found:\n{solPath}", "Lock Flash Local Storage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool lockIt = (File.GetAttributes(solPath) & FileAttributes.ReadOnly) == 0;
            foreach (var path in new[] { solPath, Path.Combine(dir, "settings.sxx") }.Where(File.Exists))
            {
                var attr = File.GetAttributes(path);
                File.SetAttributes(path, lockIt ? attr | FileAttributes.ReadOnly : attr & ~FileAttributes.ReadOnly);
            }
            if (sender is ToolStripMenuItem item) item.Checked = lockIt;
            Log(LogLevel.Info, $"Flash local storage settings {(lockIt ? "locked (read-only)" : "unlocked")}.");
        }

        private async void FlashConfigSync_Click(object? sender, EventArgs e)
        {
            await BackupService.SyncFlashDataAsync(_currentAppSettings);
            SettingsManager.Save(_currentAppSettings);
        }

        /// <summary>wasChecked is the item's state before the click; the watchdog is switched to the other state.</summary>
        private void UpdateKeepAliveTask(bool wasChecked)
        {
            bool enable = !wasChecked;
            if (!TaskSchedulerService.ToggleKeepAliveTask(enable))
            {
                MessageBox.Show("The Windows scheduled task for the watchdog could not be updated. See the debug log for the reason.", "Watchdog", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _currentAppSettings.EnableKeepAliveTask = enable;
            SettingsManager.Save(_currentAppSettings);
            UpdateUIFromSettings();
        }

        private void UpdateDailyRebootTask(bool wasChecked)
        {
            bool enable = !wasChecked;
            if (!TaskSchedulerService.IsRunningAsAdmin())
            {
                MessageBox.Show("The daily reboot needs a Windows Scheduled Task, which only an Administrator can create.\n\nPlease restart Botfather as Admin and toggle the feature again.", "Admin Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!TaskSchedulerService.ToggleDailyRebootTask(enable, _currentAppSettings.DailyRebootTime))
            {
                MessageBox.Show("The Windows scheduled task for the daily reboot could not be updated. See the debug log for the reason.", "Daily Reboot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _currentAppSettings.EnableDailyReboot = enable;
            SettingsManager.Save(_currentAppSettings);
            UpdateUIFromSettings();
        }

        private void CheckDonateButtonVisibility()
        {
            var picDonate = _panelRight?.Controls.Find("picDonate", true).FirstOrDefault();
            if (picDonate != null) picDonate.Visible = !_currentAppSettings.HasDonated;
        }

        private async Task DownloadChangelogSilent()
        {
            try { await UpdateService.CheckForUpdatesAsync(_currentAppSettings, _currentVersionString); }
            catch (Exception ex) { Log(LogLevel.Warning, $"Changelog download failed: {ex.Message}", "Updates"); }
        }

        /// <summary>Opens a page of the local web UI in the desktop's default browser.</summary>
        private void LaunchWebDashboard(string url, string title)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                Log(LogLevel.Info, $"[UX] Opened {title} ({url}) in the default browser.");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Failed to open {title}.", ex: ex);
                MessageBox.Show($"Unable to open the browser automatically.\n\nPlease visit:\n{url}", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>The Version History item: whether a changelog was fetched, and the window that shows it.</summary>
        private sealed class ChangelogWindow
        {
            private readonly MainForm _owner;
            public ChangelogWindow(MainForm owner) { _owner = owner; }
            public bool CheckExists() => !string.IsNullOrEmpty(UpdateService.FetchedChangelog);
            public void DisplayChangelog()
            {
                using (var form = new VersionHistoryForm(UpdateService.FetchedChangelog, _owner)) form.ShowDialog(_owner);
            }
        }
    }
}
