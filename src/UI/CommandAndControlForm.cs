/*
 * Builds and runs a per-server settings window: the top fields hold server-wide settings, and a
 * grid bound to a list of alliance configs holds one row per alliance. The constructor restores
 * the saved layout, builds the controls, then loads the server's config, accounts and alliances
 * into them. Any edit, or a protocol change, flags the save button, and SaveData writes the server
 * config and every named alliance through the database manager. The import action fetches
 * plain-text values over HTTP through pf and copies the non-empty ones into the fields and rows.
 * Nothing is written to the database until SaveData runs. The only exceptions are the protocol
 * choice, which goes into the global settings at once, and the window layout, which is saved on
 * close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.UI
{
    public class CommandAndControlForm : Form
    {
        /// <summary>
        /// Source for settings, accounts, server and alliance configs, sync times and raw queries;
        /// every load and save goes through it.
        /// </summary>
        private readonly DatabaseManager _dbManager;
        /// <summary>
        /// Server key for the whole window; SaveData and the import lowercase it, while
        /// LoadServerConfig and the sync lookup use it as passed.
        /// </summary>
        private string _initialServer = "";

        private ComboBox _cmbServerBoss = new ComboBox();
        private TextBox _txtGoogleSheetUrl = new TextBox();
        private TextBox _txtWcAddress = new TextBox();
        private TextBox _txtDefenseAddress = new TextBox();
        private TextBox _txtScoutAddress = new TextBox();
        private TextBox _txtOverrideToken = new TextBox();
        private ComboBox _cmbProtocol = new ComboBox();
        
        private Label _lblIntelSync = new Label();

        /// <summary>
        /// Captions for the four address and token boxes; their text is set only by
        /// UpdateProtocolLabels, so they read as the selected platform.
        /// </summary>
        private Label _lblWc = new Label();
        private Label _lblSr = new Label();
        private Label _lblToken = new Label();
        private Label _lblScout = new Label();

        /// <summary>
        /// Doubles as the unsaved-changes indicator: text edits and protocol changes turn it green,
        /// and loading or saving greys it again.
        /// </summary>
        private Button _btnSave = new Button();
        private Button _btnImport = new Button();

        private DataGridView _dgvAlliances = new DataGridView();
        /// <summary>
        /// Bound to the grid, so grid edits land in these objects and SaveData reads them back from
        /// here.
        /// </summary>
        private BindingList<AllianceConfig> _allianceList = new BindingList<AllianceConfig>();
        
        // Tracks all accounts in the server for the dropdowns
        private List<ProcessEntry> _serverAccounts = new List<ProcessEntry>();

        /// <summary>
        /// Layout is restored before the controls are built, and LoadServerConfig must run after
        /// InitializeControls because it fills those controls.
        /// </summary>
        public CommandAndControlForm(DatabaseManager dbManager, string initialServer = "")
        {
            _dbManager = dbManager;
            _initialServer = initialServer;

            this.Text = $"📡 Command & Control Center for {_initialServer.ToUpper()}";
            this.Size = new Size(1050, 750);
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.StartPosition = FormStartPosition.CenterParent;

            var settings = SettingsManager.Load(_dbManager);
            SettingsManager.LoadFormLayout(this, "c2", settings);

            InitializeControls();
            LoadServerConfig(_initialServer);
        }

        private void InitializeControls()
        {
            // The whole UI is hosted inside this picture box so the transparent panels show the
            // animated background behind them.
            var pbTvBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                Dock = DockStyle.Fill,
                Name = "pbMatrixBackground"
            };

            string rootGif = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "matrix_rain.gif");
            string imgGif = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "matrix_rain.gif");
            
            // The copy in the images folder wins over one in the base folder; if neither exists
            // the box stays empty and the dark form color shows.
            if (File.Exists(imgGif)) pbTvBg.Image = Image.FromFile(imgGif);
            else if (File.Exists(rootGif)) pbTvBg.Image = Image.FromFile(rootGif);
            this.Disposed += (s, e) => pbTvBg.Image?.Dispose();

            this.Controls.Add(pbTvBg);
            
            var mainContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(50),
                BackColor = Color.Transparent
            };

            var boldFont = new Font(this.Font, FontStyle.Bold);

            // --- SECTION 1 & 2: GLASS TRANSPARENT SETTINGS ---
            var settingsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 220,
                BackColor = Color.FromArgb(180, 0, 0, 0)
            };

            // ROW 1: Protocol & Server Boss
            var lblProt = new Label { Text = "1. C2 Protocol:", Location = new Point(20, 25), AutoSize = true, BackColor = Color.Transparent, ForeColor = Color.Gold, Font = boldFont };
            _cmbProtocol.Location = new Point(140, 23);
            _cmbProtocol.Width = 200;
            _cmbProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbProtocol.BackColor = Color.FromArgb(30, 30, 30);
            _cmbProtocol.ForeColor = Color.LimeGreen;
            _cmbProtocol.FlatStyle = FlatStyle.Flat;
            _cmbProtocol.Items.AddRange(new object[] { "Discord", "Telegram", "Slack" });

            // Changing the platform is written to the global settings immediately, not per server;
            // the per-server fields still need an explicit save, hence the flag.
            _cmbProtocol.SelectedIndexChanged += (s, e) => 
            {
                var proto = _cmbProtocol.Text;
                UpdateProtocolLabels(proto);
                
                // Only the Telegram platform offers the import, since the imported values are
                // Telegram ids and a token.
                _btnImport.Visible = (proto == "Telegram");
                
                var currentSettings = SettingsManager.Load(_dbManager);
                currentSettings.C2Protocol = proto;
                SettingsManager.Save(currentSettings);
                
                _btnSave.BackColor = Color.DarkGreen;
                _btnSave.ForeColor = Color.LimeGreen;
                _btnSave.Text = "[ SAVE REQUIRED ]";
            };

            var lblBoss = new Label { Text = "2. Server Boss:", Location = new Point(20, 75), AutoSize = true, BackColor = Color.Transparent, ForeColor = Color.Gold, Font = boldFont };
            _cmbServerBoss.Location = new Point(140, 73);
            _cmbServerBoss.Width = 200;
            _cmbServerBoss.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbServerBoss.BackColor = Color.FromArgb(30, 30, 30);
            _cmbServerBoss.ForeColor = Color.LimeGreen;
            _cmbServerBoss.FlatStyle = FlatStyle.Flat;

            // ROW 3: SCOUTS
            var lblSc = new Label { Text = "3. Scout Sheet:", Location = new Point(20, 125), AutoSize = true, BackColor = Color.Transparent, ForeColor = Color.Gold, Font = boldFont };
            _txtGoogleSheetUrl.Location = new Point(140, 123);
            _txtGoogleSheetUrl.Width = 200;
            StyleGlassTextBox(_txtGoogleSheetUrl);

            // ROW 1: WC
            _lblWc.Location = new Point(380, 25);
            _lblWc.AutoSize = true;
            _lblWc.BackColor = Color.Transparent;
            _lblWc.ForeColor = Color.Gold;
            _lblWc.Font = boldFont;

            _txtWcAddress.Location = new Point(530, 23);
            _txtWcAddress.Width = 380;
            StyleGlassTextBox(_txtWcAddress);

            // ROW 2: SR
            _lblSr.Location = new Point(380, 75);
            _lblSr.AutoSize = true;
            _lblSr.BackColor = Color.Transparent;
            _lblSr.ForeColor = Color.Gold;
            _lblSr.Font = boldFont;

            _txtDefenseAddress.Location = new Point(530, 73);
            _txtDefenseAddress.Width = 380;
            StyleGlassTextBox(_txtDefenseAddress);

            // ROW 3: SCOUT ADDRESS
            _lblScout.Location = new Point(380, 125);
            _lblScout.AutoSize = true;
            _lblScout.BackColor = Color.Transparent;
            _lblScout.ForeColor = Color.Gold;
            _lblScout.Font = boldFont;

            _txtScoutAddress.Location = new Point(530, 123);
            _txtScoutAddress.Width = 380;
            StyleGlassTextBox(_txtScoutAddress);

            // ROW 4: TOKEN
            _lblToken.Location = new Point(380, 175);
            _lblToken.AutoSize = true;
            _lblToken.BackColor = Color.Transparent;
            _lblToken.ForeColor = Color.Gold;
            _lblToken.Font = boldFont;

            _txtOverrideToken.Location = new Point(530, 173);
            _txtOverrideToken.Width = 380;
            StyleGlassTextBox(_txtOverrideToken);

            settingsPanel.Controls.AddRange(new Control[] { lblProt, _cmbProtocol, lblBoss, _cmbServerBoss, lblSc, _txtGoogleSheetUrl, _lblWc, _txtWcAddress, _lblSr, _txtDefenseAddress, _lblScout, _txtScoutAddress, _lblToken, _txtOverrideToken });

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 70,
                BackColor = Color.FromArgb(180, 0, 0, 0)
            };

            _btnSave.Text = "[ SAVE SETTINGS ]";
            _btnSave.Size = new Size(200, 40);
            _btnSave.Dock = DockStyle.Right;
            _btnSave.Margin = new Padding(0, 15, 0, 15);
            _btnSave.FlatStyle = FlatStyle.Flat;
            _btnSave.BackColor = Color.FromArgb(40, 40, 40);
            _btnSave.ForeColor = Color.Gray;
            _btnSave.Font = boldFont;
            
            // Saving only happens on this click; nothing else in the window writes the server or
            // alliance configs.
            _btnSave.Click += (s, e) => SaveData();

            _btnImport.Text = "[ ☁️ IMPORT FROM BRIBEVIO ]";
            _btnImport.Size = new Size(240, 40);
            _btnImport.Dock = DockStyle.Right;
            _btnImport.Margin = new Padding(0, 15, 0, 15);
            _btnImport.FlatStyle = FlatStyle.Flat;
            _btnImport.BackColor = Color.FromArgb(30, 30, 30);
            _btnImport.ForeColor = Color.DeepSkyBlue;
            _btnImport.Font = boldFont;
            // The import runs asynchronously on the UI thread's context, so the controls it
            // touches after each await stay on that thread.
            _btnImport.Click += async (s, e) => await ImportLegacySettingsAsync();

            _lblIntelSync.Text = "🤖 Select an alliance to view Intel Sync status...";
            _lblIntelSync.Dock = DockStyle.Left;
            _lblIntelSync.AutoSize = false;
            _lblIntelSync.Width = 500;
            _lblIntelSync.TextAlign = ContentAlignment.MiddleLeft;
            _lblIntelSync.Font = new Font(boldFont.FontFamily, 10, FontStyle.Bold);
            _lblIntelSync.ForeColor = Color.Cyan;
            _lblIntelSync.Padding = new Padding(20, 0, 0, 0);
            bottomPanel.Controls.Add(_lblIntelSync);

            var rightSpacer = new Panel { Dock = DockStyle.Right, Width = 20, BackColor = Color.Transparent };
            var midSpacer = new Panel { Dock = DockStyle.Right, Width = 15, BackColor = Color.Transparent };

            bottomPanel.Controls.Add(rightSpacer);
            bottomPanel.Controls.Add(_btnSave);
            bottomPanel.Controls.Add(midSpacer);
            bottomPanel.Controls.Add(_btnImport);

            var tablePanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 20, 0, 20),
                BackColor = Color.Transparent
            };

            _dgvAlliances.Dock = DockStyle.Fill;
            _dgvAlliances.BackgroundColor = Color.Black;
            _dgvAlliances.BorderStyle = BorderStyle.None;
            _dgvAlliances.RowHeadersVisible = false;
            // The blank new row lets the operator add an alliance by hand; rows left without a
            // name are skipped by SaveData.
            _dgvAlliances.AllowUserToAddRows = true;
            _dgvAlliances.GridColor = Color.FromArgb(64, 64, 64);
            
            _dgvAlliances.DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#242424");
            _dgvAlliances.DefaultCellStyle.ForeColor = Color.White;
            _dgvAlliances.DefaultCellStyle.SelectionBackColor = Color.Black;
            _dgvAlliances.DefaultCellStyle.SelectionForeColor = Color.LimeGreen;
            
            _dgvAlliances.RowTemplate.Height = 35;
            _dgvAlliances.AlternatingRowsDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#1A1A1A");
            _dgvAlliances.EnableHeadersVisualStyles = false;
            _dgvAlliances.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            _dgvAlliances.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gold;
            _dgvAlliances.ColumnHeadersDefaultCellStyle.Font = boldFont;
            _dgvAlliances.ColumnHeadersHeight = 40;

            _dgvAlliances.DataSource = _allianceList;
            _dgvAlliances.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            
            // Suppressed because a bound boss value missing from a combo cell's item list would
            // otherwise raise a data error on every paint.
            _dgvAlliances.DataError += (s, ev) => { ev.ThrowException = false; };

            // Populate ComboBox dynamically when a cell renders, so we restrict choices seamlessly
            _dgvAlliances.CellFormatting += (s, e) => 
            {
                // Rows are filled lazily while painting, so each boss dropdown only lists members
                // of the alliance named in the same row.
                if (e.RowIndex >= 0 && _dgvAlliances.Columns[e.ColumnIndex].Name == "AllianceBoss")
                {
                    var cell = _dgvAlliances.Rows[e.RowIndex].Cells[e.ColumnIndex] as DataGridViewComboBoxCell;
                    if (cell == null) return;
                    
                    string currentAlliance = _dgvAlliances.Rows[e.RowIndex].Cells["AllianceName"].Value?.ToString();
                    if (string.IsNullOrEmpty(currentAlliance)) return;

                    // One item or fewer means only the blank entry exists, so the list is built; a
                    // row whose alliance has no known members stays at one item and is rebuilt on
                    // each paint.
                    if (cell.Items.Count <= 1) // Populate once per row entry
                    {
                        cell.Items.Clear();
                        cell.Items.Add(""); // Add empty row for resets
                        
                        var membersOfThisAlliance = GetAllianceMembersForDropdown(currentAlliance);
                        foreach(var acc in membersOfThisAlliance)
                        {
                            cell.Items.Add(acc);
                        }
                    }
                    
                    // The stored boss is appended if absent so the cell can still show a boss who
                    // has since left the member lists.
                    if (e.Value != null)
                    {
                        string currentBoss = e.Value.ToString();
                        if(!string.IsNullOrEmpty(currentBoss) && !cell.Items.Contains(currentBoss))
                        {
                            cell.Items.Add(currentBoss);
                        }
                    }
                }
            };

            // Binding creates plain text columns from the config properties, so the boss column is
            // swapped for a combo column at the same index; the type check keeps this from
            // repeating on later binding passes.
            _dgvAlliances.DataBindingComplete += (s, e) =>
            {
                // Convert AllianceBoss column to a ComboBox
                if (_dgvAlliances.Columns.Contains("AllianceBoss") && !(_dgvAlliances.Columns["AllianceBoss"] is DataGridViewComboBoxColumn))
                {
                    int colIndex = _dgvAlliances.Columns["AllianceBoss"].Index;
                    _dgvAlliances.Columns.RemoveAt(colIndex);
                    var comboCol = new DataGridViewComboBoxColumn
                    {
                        Name = "AllianceBoss",
                        HeaderText = "Alliance Boss",
                        DataPropertyName = "AllianceBoss",
                        FlatStyle = FlatStyle.Flat,
                        DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                        AutoComplete = true
                    };
                    // The blank item lets the operator clear an alliance's boss.
                    comboCol.Items.Add("");
                    _dgvAlliances.Columns.Insert(colIndex, comboCol);
                }

                if (_dgvAlliances.Columns.Contains("AllianceName")) _dgvAlliances.Columns["AllianceName"].HeaderText = "Alliance Name";
                if (_dgvAlliances.Columns.Contains("AllianceChatWebhook")) _dgvAlliances.Columns["AllianceChatWebhook"].HeaderText = "Alliance Chat Target";
                if (_dgvAlliances.Columns.Contains("DefenseReportWebhook")) _dgvAlliances.Columns["DefenseReportWebhook"].HeaderText = "Alliance Defense Target";
                
                // These bound properties stay in the data but are never shown or edited here.
                string[] hideCols = { "AllianceChatId", "DefenseChatId", "UpdatedAt" };
                foreach (var col in hideCols) if (_dgvAlliances.Columns.Contains(col)) _dgvAlliances.Columns[col].Visible = false;
            };

            _dgvAlliances.CellClick += _dgvAlliances_CellClick;
            _dgvAlliances.EditingControlShowing += _dgvAlliances_EditingControlShowing;

            _dgvAlliances.SelectionChanged += (s, e) =>
            {
                // The status label shows roster freshness for the alliance in the selected row; a
                // row without a name leaves the label as it was.
                if (_dgvAlliances.CurrentRow != null && _dgvAlliances.Columns.Contains("AllianceName"))
                {
                    string allianceName = _dgvAlliances.CurrentRow.Cells["AllianceName"].Value?.ToString();
                    if (!string.IsNullOrEmpty(allianceName))
                    {
                        var syncTime = _dbManager.GetLastAllianceRosterSync(_initialServer, allianceName);
                        if (syncTime.HasValue)
                        {
                            var ago = DateTime.Now - syncTime.Value;
                            // Under an hour shows whole minutes, otherwise hours to one decimal:
                            // 45.4 minutes reads "45 mins ago", 150 minutes reads "2.5 hrs ago".
                            string agoStr = ago.TotalMinutes < 60 ? $"{Math.Round(ago.TotalMinutes)} mins ago" : $"{Math.Round(ago.TotalHours, 1)} hrs ago";
                            _lblIntelSync.Text = $"🤖 [{allianceName}] Roster Intel: Updated {agoStr} ({syncTime.Value:MM/dd HH:mm})";
                            // Data older than a day turns orange, anything newer is green.
                            _lblIntelSync.ForeColor = ago.TotalHours > 24 ? Color.Orange : Color.LimeGreen;
                        }
                        else
                        {
                            _lblIntelSync.Text = $"🤖 [{allianceName}] Roster Intel: No Data Yet";
                            _lblIntelSync.ForeColor = Color.Gray;
                        }
                    }
                }
            };

            tablePanel.Controls.Add(_dgvAlliances);

            // Delegate components
            mainContainer.Controls.Add(settingsPanel);
            mainContainer.Controls.Add(bottomPanel);
            mainContainer.Controls.Add(tablePanel);
            
            pbTvBg.Controls.Add(mainContainer);
            // Docking is laid out from the back of the z-order forward, so the top and bottom
            // panels go back and the fill panel comes front to take only the space left between
            // them.
            settingsPanel.SendToBack();
            bottomPanel.SendToBack();
            tablePanel.BringToFront();
        }

        /// <summary>
        /// Shared styling for the settings text boxes, which also hooks the unsaved-changes flag;
        /// programmatic text changes trip it too, which is why loaders reset the button afterwards.
        /// </summary>
        private void StyleGlassTextBox(TextBox txt)
        {
            txt.BackColor = Color.FromArgb(30, 30, 30);
            txt.ForeColor = Color.LimeGreen;
            txt.BorderStyle = BorderStyle.FixedSingle;
            txt.TextChanged += (s, e) => { _btnSave.BackColor = Color.DarkGreen; _btnSave.ForeColor = Color.LimeGreen; _btnSave.Text = "⚡ SAVE REQUIRED"; };
        }

        /// <summary>
        /// Fills every control for one server and rebuilds the alliance list from stored configs
        /// plus alliances seen on the server's accounts.
        /// </summary>
        private void LoadServerConfig(string server)
        {
            _allianceList.Clear();
            // Server match ignores case; accounts are ordered by window title, which is also the
            // order of the boss dropdown.
            _serverAccounts = _dbManager.GetAllAccounts().Where(a => a.Server.Equals(server, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.WindowTitle).ToList();

            _cmbServerBoss.Items.Clear();
            _cmbServerBoss.Items.Add(""); 
            foreach(var acc in _serverAccounts)
            {
                // An account without a window title is listed by email instead.
                _cmbServerBoss.Items.Add(acc.WindowTitle ?? acc.Email);
            }

            var config = _dbManager.GetServerConfig(server);
            var globalSettings = SettingsManager.Load(_dbManager);

            // If the stored boss is not among the listed accounts, nothing is selected and saving
            // would store an empty boss.
            _cmbServerBoss.SelectedItem = config.ServerBoss;
            
            // Selecting the protocol fires its change handler, which saves the global setting and
            // flags the save button; the flag is cleared further down.
            var proto = globalSettings.C2Protocol ?? "Discord";
            if (_cmbProtocol.Items.Contains(proto)) _cmbProtocol.SelectedItem = proto;
            else _cmbProtocol.SelectedIndex = 0;

            UpdateProtocolLabels(_cmbProtocol.Text);

            _txtWcAddress.Text = config.WorldChatWebhook;
            _txtDefenseAddress.Text = config.DefenseReportWebhook;
            _txtScoutAddress.Text = config.ScoutReportWebhook;
            _txtGoogleSheetUrl.Text = config.ScoutSheetUrl;

            // Without a per-server token the global token is shown in grey; SaveData recognises
            // the unchanged global value and stores no override.
            if (!string.IsNullOrWhiteSpace(config.TelegramToken)) {
                _txtOverrideToken.Text = config.TelegramToken;
            } else {
                _txtOverrideToken.Text = globalSettings.TelegramBotToken;
                _txtOverrideToken.ForeColor = Color.Gray;
            }

            // Runs after all the text assignments above, whose change events set the save-required
            // state, so the button ends up showing in sync.
            _btnSave.Text = "💾 OMNI-NET IN SYNC";
            _btnSave.BackColor = Color.FromArgb(40, 40, 40);
            _btnSave.ForeColor = Color.Gray;

            var dbAlliances = _dbManager.GetAllianceConfigs(server);
            foreach (var al in dbAlliances) _allianceList.Add(al);

            // Alliances seen on live accounts but missing from the stored configs are added as
            // blank rows; the name match is case-sensitive, so "Wolves" and "wolves" become two
            // rows.
            var uniqueAlliances = _serverAccounts.Where(a => !string.IsNullOrWhiteSpace(a.Alliance) && a.Alliance != "-UNALLIED-").Select(a => a.Alliance).Distinct().ToList();
            foreach (var alName in uniqueAlliances)
            {
                if (!_allianceList.Any(al => al.AllianceName != null && al.AllianceName == alName))
                {
                    _allianceList.Add(new AllianceConfig { AllianceName = alName });
                }
            }

            _btnImport.Visible = (_cmbProtocol.Text == "Telegram");
            _dgvAlliances.Invalidate();
        }

        /// <summary>
        /// Merges live account names with names from the stored member history, then dedupes
        /// ignoring case and sorts; if "Bob" is live and "bob" is stored, only "Bob" remains
        /// because the first occurrence is kept.
        /// </summary>
        private List<string> GetAllianceMembersForDropdown(string currentAlliance)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(currentAlliance)) return list;

            // 1. Current Live Processes
            var liveGamers = _serverAccounts.Where(a => a.Alliance != null && a.Alliance == currentAlliance).Select(a => a.Lordname ?? a.Email).ToList();
            list.AddRange(liveGamers);

            // 2. Historical DB Alliance Members
            try 
            {
               // Single quotes are doubled because the name is embedded as a literal in the query
               // text.
               string safeDbAlliance = currentAlliance.Replace("'", "''");
               var histDt = _dbManager.ExecuteRawQuery(_initialServer, $"SELECT lordName FROM AllianceMembers WHERE allianceName = '{safeDbAlliance}'");
               foreach (System.Data.DataRow row in histDt.Rows)
               {
                   if (row["lordName"] != DBNull.Value) list.Add(row["lordName"].ToString());
               }
            } 
            catch { }

            return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Writes the server config and every named alliance under the lowercased server key.
        /// </summary>
        private void SaveData()
        {
            var currentServer = _initialServer.ToLower();
            
            var globalSettings = SettingsManager.Load(_dbManager);
            string tokenToSave = _txtOverrideToken.Text.Trim();
            // A token equal to the global one is stored as null, so the server keeps following the
            // global token if that changes later.
            if (tokenToSave == globalSettings.TelegramBotToken) tokenToSave = null;

            var config = new ServerConfig 
            { 
                ServerBoss = _cmbServerBoss.Text.Trim(),
                ScoutSheetUrl = _txtGoogleSheetUrl.Text.Trim(),
                WorldChatWebhook = _txtWcAddress.Text.Trim(), 
                DefenseReportWebhook = _txtDefenseAddress.Text.Trim(), 
                ScoutReportWebhook = _txtScoutAddress.Text.Trim(), 
                TelegramToken = tokenToSave
            };

            _dbManager.SaveServerConfig(currentServer, config);

            foreach (var alliance in _allianceList)
            {
                // Rows without a name, such as a blank added row, are not saved.
                if (!string.IsNullOrWhiteSpace(alliance.AllianceName)) _dbManager.SaveAllianceConfig(currentServer, alliance);
            }

            _btnSave.Text = "💾 OMNI-NET IN SYNC";
            _btnSave.BackColor = Color.FromArgb(40, 40, 40);
            _btnSave.ForeColor = Color.Gray;

            // This sets the value on the loaded settings object only; the protocol was already
            // saved when the selection changed.
            globalSettings.C2Protocol = _cmbProtocol.Text;
            MessageBox.Show($"C2 Uplink Successful for {currentServer.ToUpper()}.", "Omni-Net Updated");
        }

        /// <summary>
        /// Starting the edit and dropping the list open makes one click enough to pick a boss.
        /// </summary>
        private void _dgvAlliances_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && _dgvAlliances.Columns[e.ColumnIndex].Name == "AllianceBoss")
            {
                _dgvAlliances.BeginEdit(true);
                if (_dgvAlliances.EditingControl is ComboBox combo) combo.DroppedDown = true;
            }
        }

        /// <summary>
        /// The editor's list is rebuilt from live accounts of the row's alliance only, not from the
        /// stored history used while painting, with the current value kept so the selection stays
        /// valid.
        /// </summary>
        private void _dgvAlliances_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (_dgvAlliances.CurrentCell.OwningColumn.Name == "AllianceBoss" && e.Control is ComboBox combo)
            {
                combo.BackColor = Color.FromArgb(40, 40, 40);
                combo.ForeColor = Color.LimeGreen;
                // A drop-down list style means only listed names can be chosen, which keeps the
                // cell value among the items.
                combo.DropDownStyle = ComboBoxStyle.DropDownList;

                string currentAlliance = _dgvAlliances.CurrentRow.Cells["AllianceName"].Value?.ToString();
                if (!string.IsNullOrEmpty(currentAlliance))
                {
                    var members = _serverAccounts.Where(a => a.Alliance != null && a.Alliance == currentAlliance).Select(a => a.Lordname ?? a.Email).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
                    combo.Items.Clear();
                    combo.Items.Add("");
                    foreach (var member in members) combo.Items.Add(member);

                    string currentValue = _dgvAlliances.CurrentCell.Value?.ToString();
                    if (!string.IsNullOrEmpty(currentValue) && !combo.Items.Contains(currentValue)) combo.Items.Add(currentValue);
                }
            }
        }

        /// <summary>
        /// Fetches every value one request at a time; pf turns any failure into an empty string,
        /// and empty results leave the existing values untouched.
        /// </summary>
        private async Task ImportLegacySettingsAsync()
        {
            string currentServer = _initialServer.ToLower();
            // With no server there is no path to fetch from, so nothing happens and the button is
            // never disabled.
            if (string.IsNullOrWhiteSpace(currentServer)) return;

            _btnImport.Text = "DOWNLOADING...";
            // Disabled while fetching so the import cannot be started twice; each request can take
            // up to three seconds, so six server files plus three per alliance for four alliances
            // could take nearly a minute.
            _btnImport.Enabled = false;
            _btnImport.BackColor = Color.DarkGoldenrod;
            _btnImport.ForeColor = Color.White;

            string baseUrl = "https://legacy-import.example/data";
            string serverBoss = await pf(baseUrl + "/" + currentServer + "/serverBoss.txt");
            string wcId = await pf(baseUrl + "/" + currentServer + "/wcTelegramId.txt");
            string srId = await pf(baseUrl + "/" + currentServer + "/srTelegramId.txt");
            string defId = await pf(baseUrl + "/" + currentServer + "/defTelegramId.txt");
            string token = await pf(baseUrl + "/" + currentServer + "/token.txt");
            string gsUrl = await pf(baseUrl + "/" + currentServer + "/gsSrUrl.txt");

            for (int i = 0; i < _allianceList.Count; i++)
            {
                var alliance = _allianceList[i];
                if (string.IsNullOrWhiteSpace(alliance.AllianceName)) continue;
                
                // Spaces are removed from the alliance name to form its folder, so "Red Dawn" is
                // looked up under "alliance-RedDawn".
                string cleanName = alliance.AllianceName.Replace(" ", "");
                string aliBase = baseUrl + "/" + currentServer + "/alliance-" + cleanName;

                string webBoss = await pf(aliBase + "/allianceBoss.txt");
                string webChatId = await pf(aliBase + "/acTelegramId.txt");
                string webDefId = await pf(aliBase + "/defTelegramId.txt");

                if (!string.IsNullOrEmpty(webBoss)) 
                {
                    // Grid rows follow the binding list order, so index i addresses this
                    // alliance's row; the fetched boss is added to that cell's items so the new
                    // value can be shown.
                    var cell = _dgvAlliances.Rows[i].Cells["AllianceBoss"] as DataGridViewComboBoxCell;
                    if (cell != null && !cell.Items.Contains(webBoss)) cell.Items.Add(webBoss);
                    alliance.AllianceBoss = webBoss;
                }
                
                if (!string.IsNullOrEmpty(webChatId)) alliance.AllianceChatWebhook = webChatId;
                if (!string.IsNullOrEmpty(webDefId)) alliance.DefenseReportWebhook = webDefId;
                
                // Raises a change for this item so the bound row repaints with the imported
                // values.
                _allianceList.ResetItem(i);
            }

            // Imported ids are Telegram values, so the protocol is switched and saved globally
            // before the fields are filled.
            _cmbProtocol.SelectedItem = "Telegram";
            UpdateProtocolLabels("Telegram");
            var settings = SettingsManager.Load(_dbManager);
            settings.C2Protocol = "Telegram";
            SettingsManager.Save(settings);

            // The boss dropdown accepts only listed items, so an imported boss who is not one of
            // this server's accounts is ignored.
            if (!string.IsNullOrEmpty(serverBoss) && _cmbServerBoss.Items.Contains(serverBoss)) _cmbServerBoss.SelectedItem = serverBoss;
            if (!string.IsNullOrEmpty(wcId)) _txtWcAddress.Text = wcId;
            // The imported "sr" id fills the scout address and the "def" id fills the defense
            // address.
            if (!string.IsNullOrEmpty(srId)) _txtScoutAddress.Text = srId;
            if (!string.IsNullOrEmpty(defId)) _txtDefenseAddress.Text = defId;
            if (!string.IsNullOrEmpty(token)) _txtOverrideToken.Text = token;
            if (!string.IsNullOrEmpty(gsUrl)) _txtGoogleSheetUrl.Text = gsUrl;

            _dgvAlliances.Refresh();

            // The imported values are only in the controls at this point; the save button is
            // flagged so they can be written with SaveData.
            _btnSave.BackColor = Color.DarkGreen;
            _btnSave.ForeColor = Color.LimeGreen;
            _btnSave.Text = "[ SAVE REQUIRED ]";
            _btnImport.Text = "[ ☁️ IMPORT FROM BRIBEVIO ]";
            _btnImport.Enabled = true;
            _btnImport.BackColor = Color.FromArgb(30, 30, 30);
            _btnImport.ForeColor = Color.DeepSkyBlue;
        }

        /// <summary>
        /// One client is shared by all fetches; the three-second timeout bounds how long each
        /// missing or slow file can stall the import.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Returns the trimmed body, or an empty string on any failure, including timeouts and
        /// error statuses, so callers treat empty as "no value".
        /// </summary>
        internal static async Task<string> pf(string url) 
        { 
            try 
            { 
                string res = await _httpClient.GetStringAsync(url); 
                return res.Trim(); 
            } 
            catch { return ""; } 
        }

        /// <summary>
        /// Layout is saved under the same key the constructor loads it from.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            var settings = SettingsManager.Load(_dbManager);
            SettingsManager.SaveFormLayout(this, "c2", settings);
        }

        /// <summary>
        /// Captions follow the selected platform, so "Telegram" gives "Telegram (World Chat):" and
        /// "Telegram Token/Key:".
        /// </summary>
        private void UpdateProtocolLabels(string protocol)
        {
            _lblWc.Text = $"{protocol} (World Chat):";
            _lblSr.Text = $"{protocol} (Defense):";
            _lblScout.Text = $"{protocol} (Scouts):";
            _lblToken.Text = $"{protocol} Token/Key:";
        }
    }
}
