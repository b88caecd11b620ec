/*
 * Runs the account grid on the main form. It launches a web client for an account, toggles
 * per-account flags, deletes accounts, sorts and searches rows, and draws its own status dots and
 * check boxes. Each grid row index points into _filteredEntries, so every handler maps a row index
 * to a ProcessEntry in that list and saves changes through _dbManager.UpdateAccount. Sorting and
 * deleting change _processEntriesBindingList and then call ApplyGridFilter with the current filter
 * text. Later events read back shared state: _hoveredRowIndex for hover, and _sortedColumn with
 * _sortDirection for sorting.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens the given URL in the first available browser, checked in order: the per-user
        /// install path, then the fixed Program Files path, then a bare executable name resolved by
        /// the shell. If any of these throws, the URL is opened with the system's default handler
        /// instead.
        /// </summary>
        private void LaunchGameClient(string url, string displayName)
        {
            // The per-user install path is built under the local application data folder, so each
            // Windows user can have their own copy.
            string neatExePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Programs\NeatFlashBrowser\NeatFlashBrowser.exe"
            );
            string maxthonExePath = @"C:\Program Files (x86)\Maxthon5\Bin\Maxthon.exe";

            try
            {
                if (File.Exists(neatExePath))
                {
                    // Only the first launcher gets quoted named arguments, so embedded double
                    // quotes are escaped with a backslash. A null URL or title becomes an empty
                    // string here.
                    string safeUrl = (url ?? "").Replace("\"", "\\\"");
                    string safeTitle = (displayName ?? "").Replace("\"", "\\\"");
                    // Shell execute is off, so the executable runs directly with the given working
                    // directory and argument string.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = neatExePath,
                        Arguments = $"--url=\"{safeUrl}\" --title=\"{safeTitle}\"",
                        WorkingDirectory = Path.GetDirectoryName(neatExePath),
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                    Log(LogLevel.Info, $"[UX] Opened Evony Web Client in Neat Flash Browser for {displayName}.");
                }
                else if (File.Exists(maxthonExePath))
                {
                    // The second and third launchers get the raw URL as their whole argument
                    // string, with no quoting.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = maxthonExePath,
                        Arguments = url,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    Log(LogLevel.Info, $"[UX] Opened Evony Web Client in Maxthon 5 for {displayName}.");
                }
                else
                {
                    // Only the bare file name is given here, so whether it starts depends on the
                    // shell finding it. If it can't, Process.Start throws and the catch below
                    // takes over.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "maxthon.exe",
                        Arguments = url,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    Log(LogLevel.Info, $"[UX] Opened Evony Web Client in global Maxthon for {displayName}.");
                }
            }
            catch
            {
                // With shell execute on and the URL as the file name, the system opens the URL
                // with whatever handler is registered for it.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                Log(LogLevel.Info, $"[UX] Opened Evony Web Client in Default Browser for {displayName}.");
            }
        }

        /// <summary>
        /// Each selected row's KeepAlive flag is inverted on its own, not set to one shared value.
        /// With two rows selected, one true and one false, they end up false and true. Each change
        /// is saved at once.
        /// </summary>
        private void TsmiToggleKeepAlive_Click(object? sender, EventArgs e)
        {
            // If rows are selected but _dbManager is null, neither branch runs, so nothing changes
            // and no message is shown.
            if (dgvProcesses.SelectedRows.Count > 0 && _dbManager != null)
            {
                bool anyChanged = false;
                foreach (DataGridViewRow row in dgvProcesses.SelectedRows)
                {
                    // Row.Index is the grid position, which is also the index into
                    // _filteredEntries. Indexes past the end of that list are skipped.
                    int rowIndex = row.Index;
                    // Check against the filtered list, which is what the grid is bound to
                    if (rowIndex >= 0 && rowIndex < _filteredEntries.Count)
                    {
                        ProcessEntry entry = _filteredEntries[rowIndex];
                        entry.KeepAlive = !entry.KeepAlive;
                        _dbManager.UpdateAccount(entry);
                        Log(LogLevel.Info, $"Toggled KeepAlive for {entry.UniqueKey} to {entry.KeepAlive}");
                        anyChanged = true;
                    }
                }
                if (anyChanged)
                {
                    // Invalidate is called only when at least one entry was flipped, so the grid
                    // redraws the new check box states.
                    dgvProcesses.Invalidate();
                }
            }
            else if (dgvProcesses.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one account to toggle Keep Alive.", "No Account Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Works like the KeepAlive toggle but inverts the Proxy flag of each selected entry one by
        /// one and saves each one.
        /// </summary>
        private void TsmiToggleProxy_Click(object? sender, EventArgs e)
        {
            if (dgvProcesses.SelectedRows.Count > 0 && _dbManager != null)
            {
                bool anyChanged = false;
                foreach (DataGridViewRow row in dgvProcesses.SelectedRows)
                {
                    int rowIndex = row.Index;
                    if (rowIndex >= 0 && rowIndex < _filteredEntries.Count)
                    {
                        ProcessEntry entry = _filteredEntries[rowIndex];
                        entry.Proxy = !entry.Proxy;
                        _dbManager.UpdateAccount(entry);
                        Log(LogLevel.Info, $"Toggled Proxy for {entry.UniqueKey} to {entry.Proxy}");
                        anyChanged = true;
                    }
                }
                if (anyChanged)
                {
                    dgvProcesses.Invalidate();
                }
            }
            else if (dgvProcesses.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one account to toggle Proxy.", "No Account Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Works like the other toggles but inverts Autopilot. After any change it also calls
        /// UpdateAutopilotColumnVisibility, because that column's visibility depends on the
        /// Autopilot values.
        /// </summary>
        private void TsmiToggleAutopilot_Click(object? sender, EventArgs e)
        {
            if (dgvProcesses.SelectedRows.Count > 0 && _dbManager != null)
            {
                bool anyChanged = false;
                foreach (DataGridViewRow row in dgvProcesses.SelectedRows)
                {
                    int rowIndex = row.Index;
                    if (rowIndex >= 0 && rowIndex < _filteredEntries.Count)
                    {
                        ProcessEntry entry = _filteredEntries[rowIndex];
                        entry.Autopilot = !entry.Autopilot;
                        _dbManager.UpdateAccount(entry);
                        Log(LogLevel.Info, $"Toggled Autopilot for {entry.UniqueKey} to {entry.Autopilot}");
                        anyChanged = true;
                    }
                }
                if (anyChanged)
                {
                    UpdateAutopilotColumnVisibility();
                    dgvProcesses.Invalidate();
                }
            }
            else if (dgvProcesses.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one account to toggle Autopilot.", "No Account Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Collects the selected grid positions, maps them to entries in _filteredEntries, and
        /// hands them to ConfirmAndDeleteAccounts.
        /// </summary>
        private void TsmiDeleteAccount_Click(object? sender, EventArgs e)
        {
            // The indexes are copied into a list first, because deleting changes the grid's rows
            // and selection.
            List<int> selectedGridRowIndexes = dgvProcesses.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).ToList();

            if (!selectedGridRowIndexes.Any())
            {
                return;
            }

            // Fetch the ProcessEntry objects from _filteredEntries based on selected grid row indexes
            // This ensures we are working with the exact objects the user intended to delete.
            List<ProcessEntry> accountsToDelete = new List<ProcessEntry>();
            foreach (int gridRowIndex in selectedGridRowIndexes)
            {
                if (gridRowIndex >= 0 && gridRowIndex < _filteredEntries.Count)
                {
                    accountsToDelete.Add(_filteredEntries[gridRowIndex]);
                }
            }

            // ApplyGridFilter runs whether or not the user confirmed, and only when at least one
            // selected index was in range.
            if (accountsToDelete.Any())
            {
                ConfirmAndDeleteAccounts(accountsToDelete);
                ApplyGridFilter(_txtNewAccountName.Text); // Refresh grid from remaining _processEntriesBindingList
            }
        }



        /// <summary>
        /// Asks for confirmation, then for each account stops its process when running, deletes its
        /// database row, and drops it from both in-memory lists. It does nothing at all if either
        /// service is missing.
        /// </summary>
        private void ConfirmAndDeleteAccounts(List<ProcessEntry> accounts)
        {
            if (_monitorService == null || _dbManager == null)
                return;

            string confirmMessage;
            if (accounts.Count == 1)
            {
                // For a single account the message names it by WindowTitle, falling back to Email
                // when the title is null.
                confirmMessage = "Are you sure you want to delete this account?\n\nAccount: " + (accounts[0].WindowTitle ?? accounts[0].Email);
            }
            else
            {
                confirmMessage = $"Are you sure you want to delete these {accounts.Count} accounts?";
            }

            if (MessageBox.Show(confirmMessage, "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                foreach (var account in accounts)
                {
                    Log(LogLevel.Info, "Deleting Account: " + account.UniqueKey);
                    // A process is killed only when the entry has a ProcessId and
                    // IsAccountConsideredActive agrees, so stale IDs of inactive accounts are left
                    // alone.
                    if (account.ProcessId.HasValue && IsAccountConsideredActive(account))
                    {
                        _monitorService.KillProcessById(account.ProcessId.Value, "Unspecified");
                    }
                    _dbManager.DeleteAccount(account.Id);
                    // The entry is removed from both the full list and the filtered list, so
                    // neither one still holds a deleted account before the grid is redrawn.
                    _processEntriesBindingList.Remove(account);
                    _filteredEntries.Remove(account);
                }
                // The grid's row count is set from the filtered list, so these rows are redrawn
                // from whatever _filteredEntries holds.
                dgvProcesses.RowCount = _filteredEntries.Count;
                dgvProcesses.Invalidate(); // Ensures full grid redraw after deletion
                UpdateSummaryPanel(); // Refresh counters
            }
        }


        /// <summary>
        /// Reloads data through RefreshDbSync, updates the counters, sorts ascending by SortOrder,
        /// and selects and scrolls to the first row.
        /// </summary>
        private void PerformFullRefreshSortAndScroll()
        {
            Log(LogLevel.Info, "Performing full refresh, sort by SortOrder, and scroll to top.");
            RefreshDbSync();
            UpdateSummaryPanel();

            var sortOrderColumn = dgvProcesses.Columns["colSortOrder"];
            if (sortOrderColumn != null)
            {
                Log(LogLevel.Debug, "PerformFullRefreshSortAndScroll: Attempting to sort by 'SortOrder' ascending.");
                SortDataGridView("SortOrder", ListSortDirection.Ascending);
                // Recording the column means a later header click on SortOrder counts as the
                // second click and flips to descending. No arrow is added to the header here.
                _sortedColumn = sortOrderColumn;
                _sortDirection = ListSortDirection.Ascending;
            }
            else
            {
                Log(LogLevel.Warning, "Could not find 'colSortOrder' to sort by.");
            }

            // Selection and scrolling only happen when there are rows, because Rows[0] would not
            // exist otherwise.
            if (dgvProcesses.Rows.Count > 0)
            {
                dgvProcesses.ClearSelection();
                // Setting CurrentCell moves the focus rectangle to the first row as well as
                // selecting it.
                dgvProcesses.CurrentCell = dgvProcesses.Rows[0].Cells[0]; // First visible cell
                dgvProcesses.Rows[0].Selected = true;
                dgvProcesses.FirstDisplayedScrollingRowIndex = 0;
                Log(LogLevel.Debug, "Scrolled DataGridView to top.");
            }
        }

        /// <summary>
        /// Refreshes the grid at once, then starts a monitoring cycle on a thread-pool thread so
        /// the UI thread is not blocked. The task is not awaited.
        /// </summary>
        private void TsmiRefreshListContextMenu_Click(object? sender, EventArgs e)
        {
            PerformFullRefreshSortAndScroll();
            if (_monitorService != null)
            {
                Log(LogLevel.Debug, "Context Menu Refresh: Triggering an immediate background monitoring cycle.");
                Task.Run(() => _monitorService.PerformMonitoringCycle());
            }
        }

        // Handler for MouseDown to ensure right-click selects the row under cursor
        private void DgvProcesses_MouseDown(object? sender, MouseEventArgs e)
        {
            // Only right clicks are handled, so a context menu action applies to the row under the
            // cursor.
            if (e.Button == MouseButtons.Right)
            {
                var hitTest = dgvProcesses.HitTest(e.X, e.Y);
                if (hitTest.RowIndex >= 0)
                {
                    // If the row under the cursor isn't already selected, 
                    // clear all other selections and select only this row.
                    if (!dgvProcesses.Rows[hitTest.RowIndex].Selected)
                    {
                        dgvProcesses.ClearSelection();
                        dgvProcesses.Rows[hitTest.RowIndex].Selected = true;
                        dgvProcesses.CurrentCell = dgvProcesses.Rows[hitTest.RowIndex].Cells[0];
                    }
                }
            }
        }

        /// <summary>
        /// A double click focuses the account's window if it has a process ID above zero. If it is
        /// active but has no ID yet, it only logs. Otherwise it asks _monitorService to launch it.
        /// </summary>
        private void DgvProcesses_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // The row must be in range of _filteredEntries, because that list, not the grid,
            // supplies the entry.
            if (e.RowIndex < 0 || e.RowIndex >= _filteredEntries.Count) return;

            // Prevent launching when double-clicking checkboxes or read-only columns that aren't the login name
            if (e.ColumnIndex == dgvProcesses.Columns["colKeepAlive"].Index ||
                e.ColumnIndex == dgvProcesses.Columns["colProxy"].Index ||
                e.ColumnIndex == dgvProcesses.Columns["colAutopilot"].Index ||
                e.ColumnIndex == dgvProcesses.Columns["colSortOrder"].Index ||
                e.ColumnIndex == dgvProcesses.Columns["colNotes"].Index)
            {
                return;
            }

            ProcessEntry? entry = _filteredEntries[e.RowIndex];
            // The name used in log lines is WindowTitle, or Email when the title is null, empty or
            // whitespace.
            string displayName = !string.IsNullOrWhiteSpace(entry.WindowTitle) ? entry.WindowTitle : entry.Email;

            // Check HasValue before accessing .Value
            if (entry.ProcessId.HasValue && entry.ProcessId.Value > 0)
            {
                // Bring to Front logic
                string title = entry.WindowTitle ?? "";
                Log(LogLevel.Info, $"[FOCUS] Requesting PID {entry.ProcessId} for [{entry.Server}] {displayName}");
                // The window title is passed along with the PID, as an empty string when the title
                // is null.
                FocusProcess(entry.ProcessId.Value, title);
            }
            else if (IsAccountConsideredActive(entry))
            {
                Log(LogLevel.Info, $"[FOCUS] Account [{entry.Server}] {displayName} is already launching. Waiting for Process ID...");
            }
            else
            {
                Log(LogLevel.Info, $"[FOCUS] Account [{entry.Server}] {displayName} is not running. Launching...");
                // If _monitorService is null, the null-conditional call does nothing and no launch
                // happens.
                _monitorService?.LaunchProcess(entry, null, true);
            }
        }

        /// <summary>
        /// A header click sorts by the property behind the clicked column. It alternates ascending
        /// and descending on repeated clicks of the same column and moves the ▲ or ▼ marker to that
        /// header.
        /// </summary>
        private void DgvProcesses_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0) return;

            DataGridViewColumn? clickedColumn = dgvProcesses.Columns[e.ColumnIndex];
            // DataPropertyName is the default sort key. The switch below swaps in ProcessEntry
            // property names for columns whose data property does not match one.
            string propertyName = clickedColumn.DataPropertyName;

            // Handle custom columns that don't match ProcessEntry property names for sorting
            switch (clickedColumn.Name)
            {
                case "StatusIcon": propertyName = "Status"; break;
                case "colKeepAlive": propertyName = "KeepAlive"; break;
                case "colAccountAvatar": propertyName = "AccountAvatar"; break;
                case "colSortOrder": propertyName = "SortOrder"; break;
            }

            // Columns with no property name, and no case in the switch, cannot be sorted, so the
            // click is ignored.
            if (string.IsNullOrEmpty(propertyName)) return;

            ListSortDirection direction = ListSortDirection.Ascending;
            // Only a second click on the column already sorted ascending gives descending. A click
            // on any other column, or on a column sorted descending, gives ascending.
            if (_sortedColumn == clickedColumn && _sortDirection == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            SortDataGridView(propertyName, direction);
            _sortedColumn = clickedColumn;
            _sortDirection = direction;

            foreach (DataGridViewColumn col in dgvProcesses.Columns)
            {
                // The arrows are stripped from every header first, so only the clicked column
                // shows one.
                col.HeaderText = col.HeaderText.Replace(" ▲", "").Replace(" ▼", "");
            }

            string sortIndicator = (direction == ListSortDirection.Ascending) ? " ▲" : " ▼";
            clickedColumn.HeaderText += sortIndicator;

            dgvProcesses.ClearSelection();
            // The grid scrolls back to the top only when it has rows, because
            // FirstDisplayedScrollingRowIndex needs a valid row.
            if (dgvProcesses.RowCount > 0)
            {
                dgvProcesses.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        /// <summary>
        /// A letter or digit typed while the pointer is over the grid scrolls to the first entry
        /// whose WindowTitle starts with that character, ignoring case.
        /// </summary>
        private void DgvProcesses_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // 1. Check if the mouse cursor is physically hovering over the DataGridView
            Point mousePos = dgvProcesses.PointToClient(Cursor.Position);
            // The pointer position is converted to grid coordinates, so key presses made while the
            // pointer is elsewhere are left alone.
            if (!dgvProcesses.ClientRectangle.Contains(mousePos)) return;

            // 2. Ignore control characters (like Enter, Escape, Tab)
            if (!char.IsLetterOrDigit(e.KeyChar)) return;

            // Both the typed character and each title are lowercased, so pressing 'M' or 'm' finds
            // "mage" and "Mage" alike. Entries with a null WindowTitle are skipped.
            char searchChar = char.ToLower(e.KeyChar);

            // 3. Find the first account in your filtered list whose name starts with the pressed letter
            int matchIndex = _filteredEntries.FindIndex(x =>
                x.WindowTitle != null && x.WindowTitle.ToLower().StartsWith(searchChar.ToString()));

            // 4. Scroll to the match and prevent Windows from playing the error "ding" sound!
            if (matchIndex >= 0)
            {
                // Only the scroll position changes here. The selection and current cell stay where
                // they were.
                dgvProcesses.FirstDisplayedScrollingRowIndex = matchIndex;
                e.Handled = true;
            }
        }



        /// <summary>
        /// Sorts _processEntriesBindingList by a ProcessEntry property read through reflection. It
        /// rebuilds the list in the new order while list-change events are off, then turns events
        /// back on.
        /// </summary>
        private void SortDataGridView(string propertyName, ListSortDirection direction)
        {
            if (string.IsNullOrEmpty(propertyName) || _processEntriesBindingList == null) return;
            Log(LogLevel.Debug, $"Sorting by '{propertyName}' in '{direction}' order.");

            // SUSPEND EVENTS: Prevents the BindingList from firing 100 UI refresh events while we sort!
            _processEntriesBindingList.RaiseListChangedEvents = false;

            try
            {
                // The sort works on a copy, because the binding list is cleared before being
                // refilled.
                var items = _processEntriesBindingList.ToList();
                var propInfo = typeof(ProcessEntry).GetProperty(propertyName);
                // An unknown property name returns early, but the finally block still turns events
                // back on and refilters, so the list is never left silent.
                if (propInfo == null) return;

                // The two usage properties are read as nullable doubles with null counted as 0.0,
                // so entries with no reading sort as if they used nothing.
                if (propertyName == "MemoryUsage" || propertyName == "CpuUsage")
                {
                    if (direction == ListSortDirection.Ascending)
                        items = items.OrderBy(p => (double?)propInfo.GetValue(p, null) ?? 0.0).ToList();
                    else
                        items = items.OrderByDescending(p => (double?)propInfo.GetValue(p, null) ?? 0.0).ToList();
                }
                else
                {
                    // Other properties are compared by their boxed values with the default
                    // comparer, so the property type must support comparison for the sort to
                    // succeed.
                    if (direction == ListSortDirection.Ascending)
                        items = items.OrderBy(p => propInfo.GetValue(p, null)).ToList();
                    else
                        items = items.OrderByDescending(p => propInfo.GetValue(p, null)).ToList();
                }

                // Batch the changes: Clear and repopulate without triggering individual change alerts
                _processEntriesBindingList.Clear();
                foreach (var item in items)
                {
                    // Adding the items back one by one raises no events while
                    // RaiseListChangedEvents is false.
                    _processEntriesBindingList.Add(item);
                }
            }
            catch (Exception ex)
            {
                // Any sort error is only logged. The finally block still restores events, and the
                // list may keep whatever order it had.
                Log(LogLevel.Error, "Sort failure: " + ex.Message, ex: ex);
            }
            finally
            {
                // RESUME EVENTS & REFRESH ONCE: 
                _processEntriesBindingList.RaiseListChangedEvents = true;
                // Refiltering with the current filter text rebuilds what the grid shows from the
                // reordered list, once, after events are back on.
                ApplyGridFilter(_txtNewAccountName.Text);
            }
        }

        /// <summary>
        /// As soon as a Keep Alive, Proxy or Autopilot cell becomes dirty, its edit is committed,
        /// so the value is pushed without waiting for the user to leave the cell.
        /// </summary>
        private void DgvProcesses_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            Log(LogLevel.Debug, "DgvProcesses_CurrentCellDirtyStateChanged Fired.", "MainForm_DGV");
            if (dgvProcesses.IsCurrentCellDirty)
            {
                Log(LogLevel.Debug, "Current cell is dirty.", "MainForm_DGV");
                // Only check box cells, and text cells in editable columns, are considered. The
                // column-name test below then limits the commit to the three flag columns.
                if (dgvProcesses.CurrentCell is DataGridViewCheckBoxCell ||
                    (dgvProcesses.CurrentCell is DataGridViewTextBoxCell &&
                     !dgvProcesses.Columns[dgvProcesses.CurrentCell.ColumnIndex].ReadOnly))
                {
                    string? colName = dgvProcesses.Columns[dgvProcesses.CurrentCell.ColumnIndex].Name;
                    if (colName == "colKeepAlive" || colName == "colProxy" || colName == "colAutopilot")
                    {
                        Log(LogLevel.Debug, $"Committing edit for '{colName}' checkbox/cell.", "MainForm_DGV");
                        dgvProcesses.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    }
                }
            }
        }

        /// <summary>
        /// A click on a Keep Alive, Proxy or Autopilot cell flips that account's value once through
        /// CellValuePushed. These cells are read-only, since Mono's grid pushes an edited check box
        /// again, with its old value, when the current cell moves.
        /// </summary>
        private void DgvProcesses_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // The click is ignored for header rows, out-of-range rows and any column that is not a
            // check box column.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _filteredEntries.Count || !(dgvProcesses.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn)) return;
            // Convert.ToBoolean turns a null cell value into false, so an empty cell toggles to
            // true.
            bool current = Convert.ToBoolean(dgvProcesses.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            // The new value goes through the same handler the grid uses for pushed edits, so
            // saving stays in one place.
            DgvProcesses_CellValuePushed(dgvProcesses, new DataGridViewCellValueEventArgs(e.ColumnIndex, e.RowIndex) { Value = !current });
            // Only this cell is repainted, because its check mark is drawn by the custom painting
            // below.
            dgvProcesses.InvalidateCell(e.ColumnIndex, e.RowIndex);
        }

        /// <summary>
        /// Writes a pushed cell value into the matching ProcessEntry field and saves it. Columns
        /// that are not listed, and sort orders that don't parse, change nothing.
        /// </summary>
        private void DgvProcesses_CellValuePushed(object? sender, DataGridViewCellValueEventArgs e)
        {
            // The row index is checked against _filteredEntries because the entry comes from
            // there, not from the grid's own rows.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _filteredEntries.Count) return;

            var column = dgvProcesses.Columns[e.ColumnIndex];
            var entry = _filteredEntries[e.RowIndex];

            if (entry == null || _dbManager == null) return;

            object? cellValue = e.Value;
            bool valueChanged = false;

            if (column.Name == "colKeepAlive")
            {
                entry.KeepAlive = Convert.ToBoolean(cellValue);
                valueChanged = true;
            }
            else if (column.Name == "colProxy")
            {
                entry.Proxy = Convert.ToBoolean(cellValue);
                valueChanged = true;
            }
            else if (column.Name == "colAutopilot")
            {
                // Autopilot is saved in its own branch and leaves valueChanged false, so the
                // common save below does not run a second time for it.
                entry.Autopilot = Convert.ToBoolean(cellValue);
                _dbManager.UpdateAccount(entry);
                UpdateAutopilotColumnVisibility();
            }
            else if (column.Name == "colSortOrder")
            {
                // A sort order that is not an integer, such as "abc" or an empty cell, is dropped,
                // and the entry keeps its old value.
                if (int.TryParse(cellValue?.ToString(), out int intValue))
                {
                    entry.SortOrder = intValue;
                    valueChanged = true;
                }
            }
            else if (column.Name == "colNotes")
            {
                // A null note is stored as an empty string.
                entry.Notes = cellValue?.ToString() ?? "";
                valueChanged = true;
            }

            if (valueChanged)
            {
                _dbManager.UpdateAccount(entry);
            }
        }

        /// <summary>
        /// Sets text colors and fonts for every cell of a row. An active account is lime green and
        /// an inactive one is white, and the hovered row is bold. The note column is then recolored
        /// from an optional bracketed color tag.
        /// </summary>
        private void DgvProcesses_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _filteredEntries.Count)
                return;

            // This reads _filteredEntries directly, which matches the grid only while the grid's
            // row count equals that list's count.
            ProcessEntry entry = _filteredEntries[e.RowIndex];

            // Check if active instead of just running
            if (IsAccountConsideredActive(entry))
            {
                e.CellStyle.ForeColor = Color.LimeGreen;
                e.CellStyle.SelectionForeColor = Color.LimeGreen;
            }
            else
            {
                e.CellStyle.ForeColor = Color.White;
                e.CellStyle.SelectionForeColor = Color.White;
            }

            // _hoveredRowIndex is kept by the mouse enter and leave handlers, so each row's font
            // follows the pointer.
            e.CellStyle.Font = (e.RowIndex == _hoveredRowIndex) ? _boldFont : _regularFont;

            // Colorize the NeatoNote status messages
            if (dgvProcesses.Columns[e.ColumnIndex].Name == "colNeatoNote" && e.Value != null)
            {
                string noteText = e.Value.ToString() ?? "";
                Color cellColor = Color.LimeGreen;

                // A note like "[R] Low food" has the tag "R" and the message "Low food". The tag
                // is upper-cased, so "[red]" also matches.
                if (noteText.StartsWith("["))
                {
                    int closingBracketIndex = noteText.IndexOf(']');
                    // The index must be above zero, so "[]" and notes with no closing bracket are
                    // left as they are.
                    if (closingBracketIndex > 0)
                    {
                        string tag = noteText.Substring(1, closingBracketIndex - 1).ToUpperInvariant();
                        string actualMessage = noteText.Substring(closingBracketIndex + 1).TrimStart();

                        bool matched = true;
                        switch (tag)
                        {
                            case "RED":
                            case "R": cellColor = Color.Red; break;
                            case "YELLOW":
                            case "Y": cellColor = Color.Yellow; break;
                            case "ORANGE":
                            case "O": cellColor = Color.Orange; break;
                            case "BLUE":
                            case "B": cellColor = Color.DeepSkyBlue; break;
                            case "PINK":
                            case "P": cellColor = Color.HotPink; break;
                            case "GREEN":
                            case "G": cellColor = Color.LimeGreen; break;
                            case "WHITE":
                            case "W": cellColor = Color.White; break;
                            default: matched = false; break;
                        }

                        // Only a known tag is stripped from the displayed text. "[X] hi" is shown
                        // unchanged in the default lime green.
                        if (matched)
                        {
                            e.Value = actualMessage;
                            e.FormattingApplied = true;
                        }
                    }
                }

                // Fallback default actions if no custom color tag was provided
                if (noteText == "Launching...")
                {
                    cellColor = Color.Yellow;
                }

                // Any note on an inactive account is drawn white, whatever its tag says.
                if (!IsAccountConsideredActive(entry))
                {
                    cellColor = Color.White;
                }

                e.CellStyle.ForeColor = cellColor;
                e.CellStyle.SelectionForeColor = cellColor;
            }
        }

        /// <summary>
        /// Grid data errors are swallowed: no exception is thrown, and the edit is not cancelled.
        /// </summary>
        private void DgvProcesses_DataError(object? sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
            e.Cancel = false;
        }

        /// <summary>
        /// Entering a new row moves _hoveredRowIndex and repaints both the old and the new row, so
        /// the bold font set during formatting follows the pointer.
        /// </summary>
        private void DgvProcesses_CellMouseEnter(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.RowIndex != _hoveredRowIndex)
            {
                int oldHoveredRow = _hoveredRowIndex;
                _hoveredRowIndex = e.RowIndex;
                // The old index may point past the end once rows have been deleted, so it is
                // range-checked before repainting.
                if (oldHoveredRow >= 0 && oldHoveredRow < dgvProcesses.Rows.Count)
                {
                    dgvProcesses.InvalidateRow(oldHoveredRow);
                }
                if (_hoveredRowIndex >= 0 && _hoveredRowIndex < dgvProcesses.Rows.Count)
                {
                    dgvProcesses.InvalidateRow(_hoveredRowIndex);
                }
            }
        }

        /// <summary>
        /// Leaving clears the hover only if this is the row currently marked, so a leave event that
        /// arrives after the enter event of another row does not undo it.
        /// </summary>
        private void DgvProcesses_CellMouseLeave(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.RowIndex == _hoveredRowIndex)
            {
                int oldHoveredRow = _hoveredRowIndex;
                // A value of -1 means no row is hovered, and it matches no real row index during
                // formatting.
                _hoveredRowIndex = -1;
                if (oldHoveredRow >= 0 && oldHoveredRow < dgvProcesses.Rows.Count)
                {
                    dgvProcesses.InvalidateRow(oldHoveredRow);
                }
            }
        }

        /// <summary>
        /// Draws the status column as a colored dot and the three flag columns as custom check
        /// boxes. Each sets e.Handled, so the grid's own painting of those cells is skipped.
        /// </summary>
        private void DgvProcesses_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            // --- 1. STATUS ICON PAINTING ---
            if (e.RowIndex >= 0 && e.ColumnIndex == dgvProcesses.Columns["StatusIcon"].Index)
            {
                e.PaintBackground(e.CellBounds, e.State.HasFlag(DataGridViewElementStates.Selected));

                // The entry is read by row index straight from _filteredEntries, the same list
                // that supplies the rest of the row.
                var entry = _filteredEntries[e.RowIndex];
                if (entry != null)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    int size = 12;
                    // The 12-pixel dot is centered in the cell. In a cell 40 pixels wide it starts
                    // 14 pixels in.
                    int x = e.CellBounds.X + (e.CellBounds.Width - size) / 2;
                    int y = e.CellBounds.Y + (e.CellBounds.Height - size) / 2;
                    Rectangle iconRect = new Rectangle(x, y, size, size);

                    if (!IsAccountConsideredActive(entry))
                    {
                        // An inactive account gets a black dot with a gray outline.
                        e.Graphics.FillEllipse(Brushes.Black, iconRect);
                        e.Graphics.DrawEllipse(Pens.Gray, iconRect);
                    }
                    else
                    {
                        double inactiveMinutes = 0.0;
                        if (entry.LastSeen != null)
                        {
                            // LastSeen is converted to UTC before the difference is taken. A Local
                            // value is converted, and an Unspecified value is taken to be UTC
                            // already.
                            DateTime lastSeenUtc = entry.LastSeen.Value.Kind == DateTimeKind.Local
                                ? entry.LastSeen.Value.ToUniversalTime()
                                : (entry.LastSeen.Value.Kind == DateTimeKind.Unspecified
                                    ? DateTime.SpecifyKind(entry.LastSeen.Value, DateTimeKind.Utc)
                                    : entry.LastSeen.Value);
                            // An active entry with no LastSeen keeps 0.0 minutes and so shows as
                            // fresh.
                            inactiveMinutes = (DateTime.UtcNow - lastSeenUtc).TotalMinutes;
                        }
                        // At 60 minutes or more since last seen the dot is dark orange, from 15 up
                        // to 60 minutes it is yellow-green, and under 15 minutes it is lime green.
                        // For example, 20 minutes gives yellow-green.
                        if (inactiveMinutes >= 60.0)
                        {
                            using (SolidBrush darkOrange = new SolidBrush(Color.DarkOrange))
                            {
                                e.Graphics.FillEllipse(darkOrange, iconRect);
                            }
                        }
                        else if (inactiveMinutes >= 15.0)
                        {
                            e.Graphics.FillEllipse(Brushes.YellowGreen, iconRect);
                        }
                        else
                        {
                            e.Graphics.FillEllipse(Brushes.LimeGreen, iconRect);
                        }
                    }
                }
                e.Handled = true;
            }

            // --- 2. CUSTOM CHECKBOX PAINTING (KeepAlive, Proxy & Autopilot) ---
            if (e.RowIndex >= 0 &&
                (e.ColumnIndex == dgvProcesses.Columns["colKeepAlive"].Index ||
                 e.ColumnIndex == dgvProcesses.Columns["colProxy"].Index ||
                 e.ColumnIndex == dgvProcesses.Columns["colAutopilot"].Index))
            {
                e.PaintBackground(e.CellBounds, e.State.HasFlag(DataGridViewElementStates.Selected));

                // Values that are not bool, including null, are drawn unchecked.
                var value = e.Value as bool?;
                bool isChecked = value != null && value.Value;

                // The 14-pixel box is centered in the same way as the status dot.
                int boxSize = 14;
                int boxX = e.CellBounds.X + (e.CellBounds.Width - boxSize) / 2;
                int boxY = e.CellBounds.Y + (e.CellBounds.Height - boxSize) / 2;
                Rectangle boxRect = new Rectangle(boxX, boxY, boxSize, boxSize);

                e.Graphics.FillRectangle(Brushes.Black, boxRect);
                e.Graphics.DrawRectangle(Pens.White, boxRect);

                if (isChecked)
                {
                    using (Pen checkPen = new Pen(Color.LimeGreen, 2.5f))
                    {
                        // The check mark is two lines through the points (3,7), (6,11) and (12,3)
                        // inside the box.
                        e.Graphics.DrawLine(checkPen, boxRect.X + 3, boxRect.Y + 7, boxRect.X + 6, boxRect.Y + 11);
                        e.Graphics.DrawLine(checkPen, boxRect.X + 6, boxRect.Y + 11, boxRect.X + 12, boxRect.Y + 3);
                    }
                }

                // Marking the cell handled keeps the grid's default check box from drawing over
                // the custom one.
                e.Handled = true;
            }
        }

        private void DgvProcesses_KeyDown(object? sender, KeyEventArgs e)
        {
            // Ctrl+A selects all rows.
            if (e.Control && e.KeyCode == Keys.A)
            {
                dgvProcesses.SelectAll();
                e.Handled = true;
            }

            // Delete key calls ConfirmAndDeleteAccounts directly with the selected items.
            if (e.KeyCode == Keys.Delete)
            {
                // Gather all selected ProcessEntry objects from the _filteredEntries List
                var selectedAccountsFromFiltered = dgvProcesses.SelectedRows.Cast<DataGridViewRow>()
                                                    .Select(r => r.Index)
                                                    .Where(idx => idx >= 0 && idx < _filteredEntries.Count)
                                                    .Select(idx => _filteredEntries[idx])
                                                    .ToList();

                // The key is marked handled only when something was offered for deletion. With no
                // valid selection, Delete goes on to the grid as usual.
                if (selectedAccountsFromFiltered.Any())
                {
                    ConfirmAndDeleteAccounts(selectedAccountsFromFiltered);
                    // The grid is refiltered after the confirm dialog closes, whether the user
                    // confirmed or not.
                    ApplyGridFilter(_txtNewAccountName.Text);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Opens the donation page in the default browser. If that fails, the address is shown in a
        /// message box instead.
        /// </summary>
        private void PicDonate_Click(object? sender, EventArgs e)
        {
            // Open the donation link in the user's default browser
            try
            {
                // The shell is used here because a web address is not a file that can be started
                // directly.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://donations.example/donate",
                    UseShellExecute = true
                });
                Log(LogLevel.Info, "User clicked the Donate button! 🎉");
            }
            catch (Exception ex)
            {
                // The error is logged with its exception, and the user is then told where to go by
                // hand.
                Log(LogLevel.Error, "Failed to open donate link.", ex: ex);
                MessageBox.Show(
                    "Unable to open the link automatically.\n\nPlease visit:\nhttps://donations.example/donate",
                    "Link Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
        }
    }
}
