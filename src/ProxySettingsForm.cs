/*
 * Manages proxy addresses stored through DatabaseManager in a dark-themed dialog, with a grid
 * bound to a BindingList of ProxyEntry items loaded when the form is built. Each add or delete
 * calls _dbManager first and then changes the binding list, so the grid and storage stay in step,
 * and edits typed into the grid are written back from the CellValueChanged handler. A test run
 * sends one HTTP request through each proxy in turn. It also asks WMI for running client processes
 * and counts those whose command line mentions the proxy's IP and port, grouped by their -server
 * argument. The resulting status text sets the status cell colors and whether the delete-bad
 * button is shown, and both of these look for the word "Failed".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    public class ProxySettingsForm : Form
    {
        private readonly DatabaseManager _dbManager;
        private DataGridView _dgvProxies;
        /// <summary>
        /// Stays null until LoadProxies runs, which is why the handlers check it before use.
        /// </summary>
        private BindingList<ProxyEntry>? _proxyBindingList;

        public ProxySettingsForm(DatabaseManager dbManager)
        {
            _dbManager = dbManager;

            Text = "Proxy Management";
            Size = new Size(650, 600);
            BackColor = Color.Black;
            Padding = new Padding(20);
            StartPosition = FormStartPosition.CenterParent;

            // InitializeControls must run first because LoadProxies assigns
            // _dgvProxies.DataSource, and the grid does not exist until it is created there.
            InitializeControls();
            LoadProxies();
        }

        private TextBox? _txtNewProxy;
        private Button? _btnAddProxy;
        private Button? _btnTestProxies;
        private Button? _btnImport;
        private Button? _btnClose;
        private Panel? _gridBorderPanel;
        private Button? _btnDeleteBad;

		private void InitializeControls()
		{
			// Bottom strip with a fixed height of 110 and two rows: the add-proxy row on top and
			// the action buttons below.
			TableLayoutPanel bottomLayout = new TableLayoutPanel
			{
				Dock = DockStyle.Bottom,
				Height = 110,
				ColumnCount = 1,
				RowCount = 2,
				BackColor = Color.Black
			};
			bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

			FlowLayoutPanel addLayout = new FlowLayoutPanel
			{
				AutoSize = true,
				Anchor = AnchorStyles.None,
				WrapContents = false
			};

			_txtNewProxy = new TextBox
			{
				Width = 250,
				Font = new Font(Font.FontFamily, 10F),
				BackColor = Color.FromArgb(45, 45, 45),
				ForeColor = Color.White,
				BorderStyle = BorderStyle.FixedSingle
			};

			_btnAddProxy = CreateStyledButton("Add Proxy", 100);
			_btnAddProxy.Click += BtnAddProxy_Click;

			addLayout.Controls.Add(new Label { Text = "New Proxy:", ForeColor = Color.White, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 5, 0, 0) });
			addLayout.Controls.Add(_txtNewProxy);
			addLayout.Controls.Add(_btnAddProxy);

			FlowLayoutPanel buttonLayout = new FlowLayoutPanel
			{
				AutoSize = true,
				Anchor = AnchorStyles.None,
				WrapContents = false
			};

			_btnTestProxies = CreateStyledButton("Test All Proxies", 130);
			_btnTestProxies.Click += BtnTestProxies_Click;

			_btnImport = CreateStyledButton("Import from File", 130);
			_btnImport.Click += ImportFromFile_Click;

			_btnDeleteBad = CreateStyledButton("🗑️ Delete Bad Proxies", 160);
			// Stays hidden until a test run leaves at least one status containing "Failed".
			_btnDeleteBad.Visible = false;
			_btnDeleteBad.Click += BtnDeleteBad_Click;

			_btnClose = CreateStyledButton("Close", 100);
			_btnClose.Click += (s, e) => Close();

			buttonLayout.Controls.Add(_btnTestProxies);
			buttonLayout.Controls.Add(_btnImport);
			buttonLayout.Controls.Add(_btnDeleteBad);
			buttonLayout.Controls.Add(_btnClose);

			bottomLayout.Controls.Add(addLayout, 0, 0);
			bottomLayout.Controls.Add(buttonLayout, 0, 1);

			_gridBorderPanel = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.White,
				Padding = new Padding(1)
			};

			// AutoGenerateColumns is off, so only the three columns added below appear, each bound
			// through its DataPropertyName.
			_dgvProxies = new DataGridView
			{
				Dock = DockStyle.Fill,
				BackgroundColor = Color.Black,
				GridColor = Color.FromArgb(64, 64, 64),
				ForeColor = Color.White,
				AutoGenerateColumns = false,
				AllowUserToAddRows = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				RowHeadersVisible = false,
				BorderStyle = BorderStyle.None,
				CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
				ScrollBars = ScrollBars.Vertical
			};

			_dgvProxies.DefaultCellStyle.BackColor = Color.FromArgb(45, 45, 45);
			_dgvProxies.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 75, 75);

			_dgvProxies.EnableHeadersVisualStyles = false;
			_dgvProxies.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
			_dgvProxies.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
			_dgvProxies.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.Black;
			_dgvProxies.ColumnHeadersDefaultCellStyle.Font = new Font(this.Font, FontStyle.Bold);
			_dgvProxies.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
			_dgvProxies.ColumnHeadersHeight = 35;

			// The Fill column takes whatever width is left after the 250-pixel status column and
			// the 45-pixel delete column.
			_dgvProxies.Columns.Add(new DataGridViewTextBoxColumn
			{
				DataPropertyName = "ProxyAddress",
				HeaderText = "Proxy Address",
				AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
			});

			// Status is read-only and the delete column holds buttons, so the address column is
			// the only one a user can edit.
			DataGridViewTextBoxColumn statusColumn = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "TestStatus",
				HeaderText = "Status",
				Width = 250,
				ReadOnly = true
			};
			statusColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			statusColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
			_dgvProxies.Columns.Add(statusColumn);

			// The name "Delete" is looked up by both CellContentClick and CellFormatting, so
			// renaming the column breaks deleting and the red styling.
			DataGridViewButtonColumn deleteColumn = new DataGridViewButtonColumn
			{
				Text = "x",
				Name = "Delete",
				UseColumnTextForButtonValue = true,
				Width = 45,
				FlatStyle = FlatStyle.Flat
			};

			deleteColumn.DefaultCellStyle.BackColor = Color.Red;
			deleteColumn.DefaultCellStyle.ForeColor = Color.White;
			deleteColumn.DefaultCellStyle.SelectionBackColor = Color.DarkRed;
			deleteColumn.DefaultCellStyle.SelectionForeColor = Color.White;
			deleteColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; 
			_dgvProxies.Columns.Add(deleteColumn);

			// PERFECT SELECT AND CLICK BLOCKERS
			_dgvProxies.DataBindingComplete += (s, e) => { _dgvProxies.ClearSelection(); };
			_dgvProxies.CellValueChanged += DgvProxies_CellValueChanged;
			_dgvProxies.CellContentClick += DgvProxies_CellContentClick;
			_dgvProxies.CellFormatting += DgvProxies_CellFormatting;
			
			// A click on empty grid space below the rows hits nothing, so it clears the selection.
			_dgvProxies.MouseDown += (s, e) =>
			{
				var hit = _dgvProxies.HitTest(e.X, e.Y);
				if (hit.Type == DataGridViewHitTestType.None)
				{
					_dgvProxies.ClearSelection();
				}
			};

			_dgvProxies.RowTemplate.Height = 35;
			
			_gridBorderPanel.Controls.Add(_dgvProxies);
			
			// ADD TO FORM IN CORRECT ORDER FOR DOCKING! Fill BEFORE Bottom!
			Controls.Add(_gridBorderPanel);
			Controls.Add(bottomLayout);

			// BACKGROUND GLOBAL DESELECT CLICK
			this.Click += (s, e) => { _dgvProxies?.ClearSelection(); };
			bottomLayout.Click += (s, e) => { _dgvProxies?.ClearSelection(); };
		}

        /// <summary>
        /// All buttons share a height of 30 and the same flat dark style, and only the text and
        /// width differ.
        /// </summary>
        private Button CreateStyledButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(64, 64, 64),
                Cursor = Cursors.Hand
            };
        }

        private void LoadProxies()
        {
            var list = _dbManager.GetAllProxies();
            _proxyBindingList = new BindingList<ProxyEntry>(list);
            _dgvProxies.DataSource = _proxyBindingList;
        }

        private void BtnAddProxy_Click(object? sender, EventArgs e)
        {
            string address = _txtNewProxy?.Text.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(address) || _proxyBindingList == null) return;

            if (_proxyBindingList.Any(p => p.ProxyAddress.Equals(address, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("This proxy is already in the list.", "Duplicate Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var newEntry = new ProxyEntry { ProxyAddress = address };
            // The row is stored in the database first, and the returned id is cast to int and kept
            // so that a later DeleteProxy(entry.Id) targets this row.
            newEntry.Id = (int)_dbManager.AddProxy(newEntry);
            _proxyBindingList.Add(newEntry);
            _txtNewProxy?.Clear();
        }

		private async void BtnTestProxies_Click(object? sender, EventArgs e)
		{
			// With an empty list the method returns before the button is disabled, so the button's
			// state is left unchanged.
			if (_proxyBindingList == null || _proxyBindingList.Count == 0) return;

			// The button stays disabled for the whole async run, so a second click cannot start an
			// overlapping loop; it is re-enabled at the end.
			_btnTestProxies!.Enabled = false;
			_btnTestProxies.Text = "Testing...";

			// 1. Gather live client executables from BOTH Database and WMI
			const string defaultX4k = "NEAT3545.exe";
			const string altX4k = "NEAT3521.exe";

			var allAccounts = _dbManager.GetAllAccounts();
			// The set ignores case, so an account path whose file name differs from a fixed name
			// only by case adds nothing new.
			var exeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { defaultX4k, altX4k };

			// Add custom defined X4k executables from database
			foreach (var acc in allAccounts)
			{
				if (!string.IsNullOrWhiteSpace(acc.ExecutablePath))
				{
					exeNames.Add(Path.GetFileName(acc.ExecutablePath));
				}
			}

			var liveBots = new List<(string Name, string CmdLine)>();
			// Each name becomes a WQL equality test with backslashes and single quotes escaped,
			// and the tests are joined with OR; two names give "WHERE Name = 'a.exe' OR Name =
			// 'b.exe'".
			var queryConditions = exeNames.Select(n => $"Name = '{n.Replace("\\", "\\\\").Replace("'", "\\'")}'");
			string wmiQuery = "SELECT CommandLine FROM Win32_Process WHERE " + string.Join(" OR ", queryConditions);

			// If the WMI query fails, the error goes to the console and testing goes on with no
			// live processes, so statuses get no process counts.
			try
			{
				using (var searcher = new ManagementObjectSearcher(wmiQuery))
				using (var results = searcher.Get())
				{
					foreach (ManagementBaseObject process in results)
					{
						string? cmd = process["CommandLine"] as string;
						if (!string.IsNullOrWhiteSpace(cmd))
						{
							// Parse -server argument
							var match = Regex.Match(cmd, @"-server\s+(""[^""]*""|[^\s]+)", RegexOptions.IgnoreCase);
							// For a command line containing -server "Alpha One", group 1 holds the
							// quoted value, and this yields "alpha one"; a command line with no
							// -server argument is grouped under "unknown".
							string serverName = match.Success ? match.Groups[1].Value.Trim('"').ToLower() : "unknown";
							// The command line is lowercased so the matches below find
							// the lowercased proxy IP and port regardless of case.
							liveBots.Add((serverName, cmd?.ToLower() ?? ""));
						}
					}
				}
			}
			catch (Exception ex) 
			{ 
				Console.WriteLine("WMI Error: " + ex.Message); 
			}
			
			// 2. Read proxies and find actual bot processes using each proxy!
			foreach (var proxy in _proxyBindingList.ToList())
			{
				proxy.TestStatus = "Testing...";
				// Repaints now so "Testing..." appears before the await yields.
				_dgvProxies.Refresh(); // Instantly show "Testing..."
				
				// Proxies are tested one after another with a 5-second timeout each, so ten
				// unreachable proxies take about 50 seconds.
				var result = await TestSingleProxyAsync(proxy.ProxyAddress);
				
				// Extract target ip and port from proxy string (e.g. "192.168.1.100:8080")
				var parts = proxy.ProxyAddress.Split(':');
				string proxyIp = parts[0].Trim().ToLower();
				string proxyPort = parts.Length > 1 ? parts[1].Trim().ToLower() : "";

				// Find all x4k clients mapped to THIS IP and port
				var botGroups = liveBots
					.Where(bot => 
					{
						if (string.IsNullOrWhiteSpace(proxyIp)) return false;
						
						bool hasIp = Regex.IsMatch(bot.CmdLine, $@"(?<![\w.-]){Regex.Escape(proxyIp)}(?![\w-]|\.\w)");
						bool hasPort = !string.IsNullOrWhiteSpace(proxyPort) ? Regex.IsMatch(bot.CmdLine, $@"(?<!\d){Regex.Escape(proxyPort)}(?!\d)") : true;
						return hasIp && hasPort;
					})
					.GroupBy(bot => bot.Name)
					.Select(g => $"{g.Key} : {g.Count()}")
					.ToList();
					
				// Groups "alpha : 2" and "beta : 1" become "   alpha : 2    beta : 1", which is
				// appended to the status.
				string botCountStr = botGroups.Any() 
					? "   " + string.Join("    ", botGroups) 
					: "";

				// For example "✅ Working... 142ms   alpha : 2". The words "Working" and "Failed"
				// are matched by CellFormatting and by the bad-proxy checks, so rewording them
				// changes the colors and the delete-bad behavior.
				proxy.TestStatus = result.Success 
					? $"✅ Working... {result.LatencyMs}ms{botCountStr}" 
					: $"❌ Failed{botCountStr}";
	
				// ResetItem makes the grid redraw this row's new status. IndexOf returns -1 if the
				// entry was deleted during the await, and then the reset is skipped.
				int proxyIndex = _proxyBindingList.IndexOf(proxy);
				if (proxyIndex >= 0) _proxyBindingList.ResetItem(proxyIndex);
			}

			// Uses the same "Failed" test as BtnDeleteBad_Click, so the button is shown exactly
			// when that handler would find something to delete.
			bool hasBadProxies = _proxyBindingList.Any(p => !string.IsNullOrEmpty(p.TestStatus) && p.TestStatus.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0);
			if (_btnDeleteBad != null)
			{
				_btnDeleteBad.Visible = hasBadProxies;
			}

			_btnTestProxies.Enabled = true;
			_btnTestProxies.Text = "Test All Proxies";
		}

		/// <summary>
		/// Any exception, including the timeout, an unusable address or a connection error, gives
		/// (false, 0). A non-success HTTP status gives false together with the measured time.
		/// </summary>
		private async Task<(bool Success, long LatencyMs)> TestSingleProxyAsync(string proxyAddress)
		{
			try
			{
				var webProxy = new WebProxy(proxyAddress);
				var handler = new HttpClientHandler { Proxy = webProxy, UseProxy = true };
				
				// The handler is passed in without a disposeHandler argument, so disposing the
				// client also disposes the handler.
				using (var client = new HttpClient(handler))
				{
					client.Timeout = TimeSpan.FromSeconds(5); // 5 second timeout!

					var sw = Stopwatch.StartNew();
					// Fast tiny payload to avoid massive bandwidth hits
					var response = await client.GetAsync("http://www.gstatic.com/generate_204");
					sw.Stop();

					return (response.IsSuccessStatusCode, sw.ElapsedMilliseconds);
				}
			}
			catch
			{
				return (false, 0);
			}
		}

		private void DgvProxies_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
		{
			// A BindingList does not support sorting, so the grid row index is also the index into
			// _proxyBindingList.
			if (e.RowIndex >= 0 && _proxyBindingList != null)
			{
				var entry = _proxyBindingList[e.RowIndex];
				_dbManager.UpdateProxy(entry);
			}
		}

		private void DgvProxies_CellContentClick(object? sender, DataGridViewCellEventArgs e)
		{
			// The header row has RowIndex -1, so clicks on the header are ignored here.
			if (e.ColumnIndex == _dgvProxies!.Columns["Delete"]!.Index && e.RowIndex >= 0 && _proxyBindingList != null)
			{
				var entry = _proxyBindingList[e.RowIndex];
				var result = MessageBox.Show($"Delete {entry.ProxyAddress}?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (result == DialogResult.Yes)
				{
					// Deletes by Id from the database first, then removes the row from the grid.
					_dbManager.DeleteProxy(entry.Id);
					_proxyBindingList.RemoveAt(e.RowIndex);
				}
			}
		}

		private void ImportFromFile_Click(object? sender, EventArgs e)
		{
			using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Text Files|*.txt" })
			{
				if (ofd.ShowDialog() == DialogResult.OK && _proxyBindingList != null)
				{
					string[] lines = File.ReadAllLines(ofd.FileName);
					int imported = 0;
					// Blank lines are skipped. The duplicate check also sees entries added earlier
					// from the same file, so a line repeated in the file is imported only once.
					foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
					{
						string newAddr = line.Trim();
						if (!_proxyBindingList.Any(p => p.ProxyAddress.Equals(newAddr, StringComparison.OrdinalIgnoreCase)))
						{
							var entry = new ProxyEntry { ProxyAddress = newAddr };
							entry.Id = (int)_dbManager.AddProxy(entry);
							_proxyBindingList.Add(entry);
							imported++;
						}
					}
					// The count covers only new addresses; duplicates are skipped without a
					// message.
					MessageBox.Show($"Imported {imported} proxies.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		private void BtnDeleteBad_Click(object? sender, EventArgs e)
		{
			if (_proxyBindingList == null || _proxyBindingList.Count == 0) return;

			// Selects rows only by their status text, so proxies never tested, with an empty
			// status, are kept.
			var badProxies = _proxyBindingList.Where(p => !string.IsNullOrEmpty(p.TestStatus) && p.TestStatus.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			if (!badProxies.Any()) return;

			var result = MessageBox.Show($"Are you sure you want to permanently delete {badProxies.Count} failed proxies?", "Clean Bad Proxies", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (result == DialogResult.Yes)
			{
				// Iterates the separate badProxies list, so removing items from the binding list
				// inside the loop is allowed.
				foreach (var badProxy in badProxies)
				{
					_dbManager.DeleteProxy(badProxy.Id);
					_proxyBindingList.Remove(badProxy);
				}
				if (_btnDeleteBad != null)
				{
					_btnDeleteBad.Visible = false;
				}
				MessageBox.Show("Bad proxies successfully cleared.", "Cleanup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void DgvProxies_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
		{
			// Header cells use RowIndex -1 and keep the header style.
			if (e.RowIndex < 0 || _dgvProxies == null) return;

			var column = _dgvProxies.Columns[e.ColumnIndex];
			
			// FORCE RED DELETE BUTTON even when highlighted/selected!
			if (column.Name == "Delete")
			{
				// Sets the colors again for each cell, including the selection colors, so a
				// selected row does not repaint the button in the grid's gray selection color.
				e.CellStyle!.BackColor = Color.Red;
				e.CellStyle.ForeColor = Color.White;
				e.CellStyle.SelectionBackColor = Color.DarkRed;
				e.CellStyle.SelectionForeColor = Color.White;
				return;
			}

			if (column.DataPropertyName == "TestStatus" && e.Value != null)
			{
				string statusValue = e.Value.ToString() ?? "";
				Color color = Color.White;

				// "Working" is checked first, then "Failed", then "Testing"; any other text stays
				// white.
				if (statusValue.Contains("Working"))
				{
					color = Color.LimeGreen;
				}
				else if (statusValue.Contains("Failed"))
				{
					color = Color.Red;
				}
				else if (statusValue.Contains("Testing"))
				{
					color = Color.Orange;
				}

				// SelectionForeColor is set as well so the status color stays visible while the
				// row is selected.
				e.CellStyle!.ForeColor = color;
				e.CellStyle.SelectionForeColor = color;
			}
		}
	}
}
