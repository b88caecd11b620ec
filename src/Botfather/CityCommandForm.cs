/*
 * Builds a dark-themed window for one city, with text editors on the left and read-only stat grids
 * on the right, fills them from the server's Cities and Heroes tables, and turns button clicks
 * into queued commands. The constructor builds every control before LoadCityData writes into them,
 * and OnShown finishes the splitter layout once the form is on screen. Goals and script text are
 * compared with the values last loaded or queued, and only changed text enables its update button.
 * Each queued command carries a JSON body with the city's time slot, coordinates, field id and the
 * editor text, addressed to an id built from the owner name.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Services;

namespace Botfather
{
    public class CityCommandForm : Form
    {
        private DatabaseManager _dbManager;
        private string _serverName;
        private int _fieldId;
        /// <summary>
        /// True only while LoadCityData assigns the editor texts, so the TextChanged handlers skip
        /// the dirty check until the baseline values are in place.
        /// </summary>
        private bool _isLoadingData = false;
        /// <summary>
        /// These three stay at their defaults when the Cities query finds no row, and
        /// QueueCityCommand then sends "0,0", "LORD:" and slot -1.
        /// </summary>
        private string _cityCoords = "0,0";
        private string _lordName = "";
        /// <summary>
        /// -1 marks a missing or null timeSlot column.
        /// </summary>
        private int _timeSlot = -1;

        // --- UI COMPONENTS ---
        private Button _btnTabGoals = new Button();
        private Button _btnTabScripts = new Button();
        private Button _btnTabRun = new Button();

        private TextBox _txtGoals = new TextBox();
        private TextBox _txtScripts = new TextBox();
        private Panel _pnlRunScript = new Panel();
        private TextBox _txtRunScript = new TextBox();
        private ComboBox _cmbPredefinedScripts = new ComboBox();

        private Button _btnUpdateGoals = new Button();
        private Button _btnUpdateScripts = new Button();
        private Button _btnExecuteRun = new Button();

        private DataGridView _dgvResources = new DataGridView();
        private DataGridView _dgvDefenses = new DataGridView();
        private DataGridView _dgvTroops = new DataGridView();
        private DataGridView _dgvHeroes = new DataGridView();
        private Label _lblCityHeader = new Label(); // Safely initialized to prevent C# null warnings

        // Track original values to detect unsaved changes
        private string _originalGoals = "";
        /// <summary>
        /// Baselines for CheckIfModified: set from the database on load and replaced by the payload
        /// after each successful update command.
        /// </summary>
        private string _originalScripts = "";

        /// <summary>
        /// InitializeUI must run before LoadCityData, because loading writes into the grids,
        /// editors and header label that InitializeUI creates.
        /// </summary>
        public CityCommandForm(DatabaseManager dbManager, string serverName, int fieldId)
        {
            _dbManager = dbManager;
            _serverName = serverName;
            _fieldId = fieldId;

            InitializeUI();
            LoadCityData();
        }

        private void InitializeUI()
        {
            this.Text = $"City Command - {_serverName.ToUpper()}";
            this.Size = new Size(1050, 750);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;

            // ==========================================
            // MAIN LAYOUT SPLIT
            // ==========================================
            SplitContainer mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 525,
                BackColor = Color.FromArgb(64, 64, 64)
            };

            // ==========================================
            // LEFT PANEL: EDITORS & ACTIONS
            // ==========================================
            Panel leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            // Holds the three tab buttons, which are all docked Left.
            Panel tabHeader = new Panel { Dock = DockStyle.Top, Height = 35 };
            _btnTabGoals = CreateTabButton("GOALS", true);
            _btnTabGoals.Click += (s, e) => SwitchTab("GOALS");
            _btnTabScripts = CreateTabButton("SCRIPTS", false);
            _btnTabScripts.Click += (s, e) => SwitchTab("SCRIPTS");
            _btnTabRun = CreateTabButton("RUN SCRIPT", false);
            _btnTabRun.Click += (s, e) => SwitchTab("RUN");

            tabHeader.Controls.Add(_btnTabRun);
            tabHeader.Controls.Add(_btnTabScripts);
            tabHeader.Controls.Add(_btnTabGoals);

            // Windows Forms docks controls from the back of the z-order first, so this order
            // leaves GOALS at the back and lays the buttons out as GOALS, SCRIPTS, RUN SCRIPT from
            // left to right.
            _btnTabGoals.BringToFront();
            _btnTabScripts.BringToFront();
            _btnTabRun.BringToFront();

            // All three command buttons fill this strip and overlap; SwitchTab shows only the one
            // that belongs to the selected tab.
            Panel actionPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(0, 10, 0, 0) };

            _btnUpdateGoals = CreateCommandButton("💾 UPDATE GOALS", Color.FromArgb(0, 64, 0), Color.LimeGreen);
            // Each button sends the current text of its own editor, with an action name that
            // QueueCityCommand also checks to reset the matching baseline.
            _btnUpdateGoals.Click += (s, e) => QueueCityCommand("UPDATE_GOALS", _txtGoals.Text);

            _btnUpdateScripts = CreateCommandButton("💾 UPDATE SCRIPTS", Color.FromArgb(0, 64, 0), Color.LimeGreen);
            _btnUpdateScripts.Click += (s, e) => QueueCityCommand("UPDATE_SCRIPT", _txtScripts.Text);

            _btnExecuteRun = CreateCommandButton("▶ EXECUTE SCRIPT", Color.FromArgb(64, 32, 0), Color.Gold);
            _btnExecuteRun.Click += (s, e) => QueueCityCommand("RUN_SCRIPT", _txtRunScript.Text);

            actionPanel.Controls.Add(_btnExecuteRun);
            actionPanel.Controls.Add(_btnUpdateScripts);
            actionPanel.Controls.Add(_btnUpdateGoals);

            Panel editorContainer = new Panel { Dock = DockStyle.Fill };

            _txtGoals = CreateEditorTextBox();
            // Only goals and scripts are tracked for changes; the run-script editor has no
            // baseline and its button is never disabled by CheckIfModified.
            _txtGoals.TextChanged += (s, e) => CheckIfModified("GOALS");

            _txtScripts = CreateEditorTextBox();
            _txtScripts.TextChanged += (s, e) => CheckIfModified("SCRIPTS");

            _pnlRunScript = new Panel { Dock = DockStyle.Fill };
            _txtRunScript = CreateEditorTextBox();

            _cmbPredefinedScripts = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 10)
            };
            // Item positions matter: the SelectedIndexChanged handler below maps indexes 1 to 5
            // onto fixed script text, and index 0 stands for a hand-written script.
            _cmbPredefinedScripts.Items.AddRange(new object[] { "--- Custom Script ---", "Heal All Troops", "Open Gates", "Close Gates", "Levy Food", "Comfort Population" });
            _cmbPredefinedScripts.SelectedIndexChanged += (s, e) =>
            {
                // Picking a preset overwrites whatever is in the run-script editor, and picking
                // the custom entry (or any other index) empties it.
                if (_cmbPredefinedScripts.SelectedIndex == 1) _txtRunScript.Text = "castheal";
                else if (_cmbPredefinedScripts.SelectedIndex == 2) _txtRunScript.Text = "openGate";
                else if (_cmbPredefinedScripts.SelectedIndex == 3) _txtRunScript.Text = "closeGate";
                else if (_cmbPredefinedScripts.SelectedIndex == 4) _txtRunScript.Text = "levy food";
                else if (_cmbPredefinedScripts.SelectedIndex == 5) _txtRunScript.Text = "comfort 1";
                else _txtRunScript.Text = "";
            };
            // Setting the index here also fires the handler above, so the run-script editor starts
            // empty.
            _cmbPredefinedScripts.SelectedIndex = 0;

            _pnlRunScript.Controls.Add(_txtRunScript);
            _pnlRunScript.Controls.Add(_cmbPredefinedScripts);
            // Bringing the Fill text box to the front makes it dock after the Top combo box, so it
            // takes only the space below the list.
            _txtRunScript.BringToFront();

            // The three editors fill the same area and overlap; SwitchTab decides which one is
            // visible.
            editorContainer.Controls.Add(_txtGoals);
            editorContainer.Controls.Add(_txtScripts);
            editorContainer.Controls.Add(_pnlRunScript);

            // The Fill container is added first, which puts it at the front so it docks last and
            // gets the space left between the Top tab strip and the Bottom action strip.
            leftPanel.Controls.Add(editorContainer);
            leftPanel.Controls.Add(actionPanel);
            leftPanel.Controls.Add(tabHeader);

            // ==========================================
            // RIGHT PANEL: INTEL DATA GRID
            // ==========================================
            Panel rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            _lblCityHeader = new Label
            {
                Text = "CITY INTEL: Loading...",
                Dock = DockStyle.Top,
                Height = 40,
                ForeColor = Color.Gold,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Two columns at 50% each and rows at 60/40: the top-left cell holds a nested two-row
            // table for resources and defences, the top-right holds troops, and heroes span the
            // whole bottom row.
            TableLayoutPanel statsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 10, 0, 0) };
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            statsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            statsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            statsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));

            TableLayoutPanel leftStatsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            leftStatsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            leftStatsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            _dgvResources = CreateStatGrid("Resource", "Amount");
            _dgvDefenses = CreateStatGrid("Defense", "Amount");
            _dgvTroops = CreateStatGrid("Troop", "Amount");
            _dgvHeroes = CreateStatGrid("Hero", "Level");
            // Three more columns give the hero grid five columns, matching the five values
            // LoadCityData adds to each hero row.
            _dgvHeroes.Columns.Add("Pol", "Pol");
            _dgvHeroes.Columns.Add("Att", "Att");
            _dgvHeroes.Columns.Add("Int", "Int");

            // Layout the grids into the parent tables
            leftStatsLayout.Controls.Add(CreateBoxedGrid("📦 RESOURCES", _dgvResources), 0, 0);
            leftStatsLayout.Controls.Add(CreateBoxedGrid("🛡️ DEFENSES", _dgvDefenses), 0, 1);
            statsLayout.Controls.Add(leftStatsLayout, 0, 0);
            statsLayout.Controls.Add(CreateBoxedGrid("⚔️ TROOPS", _dgvTroops), 1, 0);

            var heroesBox = CreateBoxedGrid("👑 HEROES", _dgvHeroes);
            statsLayout.SetColumnSpan(heroesBox, 2);
            statsLayout.Controls.Add(heroesBox, 0, 1);

            // The stats table goes in before the header label for the same docking reason as the
            // left panel: the Fill control must dock last, below the Top label.
            rightPanel.Controls.Add(statsLayout);
            rightPanel.Controls.Add(_lblCityHeader);

            // ==========================================
            // ASSEMBLE PANELS
            // ==========================================
            mainSplit.Panel1.Controls.Add(leftPanel);
            mainSplit.Panel2.Controls.Add(rightPanel);
            this.Controls.Add(mainSplit);

            SwitchTab("GOALS");
        }

        // --- STYLE HELPER METHODS ---
        private Button CreateTabButton(string text, bool isActive)
        {
            Button btn = new Button
            {
                Text = text,
                Width = 100,
                Dock = DockStyle.Left,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Removes the flat border so the active tab is shown only by its colours, which
            // SwitchTab later changes with the same values.
            btn.FlatAppearance.BorderSize = 0;

            if (isActive)
            {
                btn.BackColor = Color.FromArgb(30, 30, 30);
                btn.ForeColor = Color.Gold;
            }
            else
            {
                btn.BackColor = Color.Black;
                btn.ForeColor = Color.Gray;
            }
            return btn;
        }

        private TextBox CreateEditorTextBox()
        {
            return new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.LimeGreen,
                Font = new Font("Consolas", 10f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                AcceptsReturn = true,
                AcceptsTab = true
            };
        }

        /// <summary>
        /// Makes a read-only two-column grid named C1 and C2 with the given headers, with no row
        /// headers and no blank new-row line, so LoadCityData can add rows of two display strings.
        /// </summary>
        private DataGridView CreateStatGrid(string col1, string col2)
        {
            DataGridView dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                BackgroundColor = Color.FromArgb(15, 15, 15),
                BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersDefaultCellStyle = { BackColor = Color.Black, ForeColor = Color.Gray, SelectionBackColor = Color.Black, SelectionForeColor = Color.White },
                DefaultCellStyle = { BackColor = Color.FromArgb(15, 15, 15), ForeColor = Color.White, SelectionBackColor = Color.FromArgb(40, 40, 40) },
                AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(20, 20, 20) },
                Columns = { { "C1", col1 }, { "C2", col2 } }
            };
            return dgv;
        }

        private GroupBox CreateBoxedGrid(string title, DataGridView grid)
        {
            GroupBox box = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                ForeColor = Color.Gold,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Padding = new Padding(5)
            };
            // The grid gets its own regular font; without it, it would inherit the bold font of
            // the group box.
            grid.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            box.Controls.Add(grid);
            return box;
        }

        private Button CreateCommandButton(string text, Color backColor, Color foreColor)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = foreColor,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = foreColor }
            };
        }

        // --- CORE LOGIC ---

        private void SwitchTab(string tabName)
        {
            // Recognised names are "GOALS", "SCRIPTS" and "RUN"; any other string hides all three
            // editors and all three command buttons.
            bool isGoals = tabName == "GOALS";
            bool isScripts = tabName == "SCRIPTS";
            bool isRun = tabName == "RUN";

            _txtGoals.Visible = isGoals;
            _txtScripts.Visible = isScripts;
            _pnlRunScript.Visible = isRun;

            _btnTabGoals.BackColor = isGoals ? Color.FromArgb(30, 30, 30) : Color.Black;
            _btnTabGoals.ForeColor = isGoals ? Color.Gold : Color.Gray;

            _btnTabScripts.BackColor = isScripts ? Color.FromArgb(30, 30, 30) : Color.Black;
            _btnTabScripts.ForeColor = isScripts ? Color.Gold : Color.Gray;

            _btnTabRun.BackColor = isRun ? Color.FromArgb(30, 30, 30) : Color.Black;
            _btnTabRun.ForeColor = isRun ? Color.Gold : Color.Gray;

            // Only the command button for the visible editor stays visible, so every click sends
            // the text the user can see.
            _btnUpdateGoals.Visible = isGoals;
            _btnUpdateScripts.Visible = isScripts;
            _btnExecuteRun.Visible = isRun;
        }

        private void CheckIfModified(string type)
        {
            // Skipped during loading so that assigning the stored text does not compare it against
            // a stale baseline; LoadCityData runs the check afterwards.
            if (_isLoadingData) return;

            if (type == "GOALS")
            {
                // An unchanged editor disables its button and greys it out; for example, typing a
                // character and deleting it again restores the baseline text and disables the
                // button again.
                bool isDirty = _txtGoals.Text != _originalGoals;
                _btnUpdateGoals.Enabled = isDirty;
                _btnUpdateGoals.BackColor = isDirty ? Color.FromArgb(0, 64, 0) : Color.FromArgb(20, 20, 20);
                _btnUpdateGoals.ForeColor = isDirty ? Color.LimeGreen : Color.DarkGreen;
                _btnUpdateGoals.FlatAppearance.BorderColor = isDirty ? Color.LimeGreen : Color.DarkGreen;
            }
            else if (type == "SCRIPTS")
            {
                bool isDirty = _txtScripts.Text != _originalScripts;
                _btnUpdateScripts.Enabled = isDirty;
                _btnUpdateScripts.BackColor = isDirty ? Color.FromArgb(0, 64, 0) : Color.FromArgb(20, 20, 20);
                _btnUpdateScripts.ForeColor = isDirty ? Color.LimeGreen : Color.DarkGreen;
                _btnUpdateScripts.FlatAppearance.BorderColor = isDirty ? Color.LimeGreen : Color.DarkGreen;
            }
        }

        private void LoadCityData()
        {
            // Only the first matching row is used; when none matches, the header keeps its loading
            // text, the editors stay empty and this dirty check never runs.
            string query = $"SELECT * FROM Cities WHERE fieldId = {_fieldId}";
            DataTable cityData = _dbManager.ExecuteRawQuery(_serverName, query);

            if (cityData.Rows.Count > 0)
            {
                // Each column is read by name, so any column missing from the returned table makes
                // DataRow throw.
                DataRow row = cityData.Rows[0];
                string cityName = row["name"]?.ToString() ?? "Unknown City";
                string coords = row["coords"]?.ToString() ?? "0,0";
                string lordName = row["owner"]?.ToString() ?? "Unknown Lord";

                _cityCoords = coords;
                _lordName = lordName;
                _timeSlot = row["timeSlot"] != DBNull.Value ? Convert.ToInt32(row["timeSlot"]) : -1;

                this.Text = $"City Command - {_serverName.ToUpper()} {lordName}, City: {cityName} ({coords})";
                _lblCityHeader.Text = $"{lordName} CITY: {cityName} ({coords})";

                // The flag is set before the texts are assigned so the TextChanged handlers return
                // early, and the two checks after it then disable both update buttons because the
                // texts equal the new baselines.
                _isLoadingData = true;
                _originalGoals = row["goals"]?.ToString() ?? "";
                _originalScripts = row["script"]?.ToString() ?? "";
                _txtGoals.Text = _originalGoals;
                _txtScripts.Text = _originalScripts;
                _isLoadingData = false;

                CheckIfModified("GOALS");
                CheckIfModified("SCRIPTS");

                // Populate Resources
                _dgvResources.Rows.Clear();
                _dgvResources.Rows.Add("Gold", FormatNum(row["gold"]));
                _dgvResources.Rows.Add("Food", FormatNum(row["food"]));
                _dgvResources.Rows.Add("Wood", FormatNum(row["wood"]));
                _dgvResources.Rows.Add("Stone", FormatNum(row["stone"]));
                _dgvResources.Rows.Add("Iron", FormatNum(row["iron"]));

                // Populate Defenses
                _dgvDefenses.Rows.Clear();
                _dgvDefenses.Rows.Add("Traps", FormatNum(row["tra"]));
                _dgvDefenses.Rows.Add("Abatis", FormatNum(row["abs"]));
                _dgvDefenses.Rows.Add("Arrow Towers", FormatNum(row["at"]));
                _dgvDefenses.Rows.Add("Rolling Logs", FormatNum(row["rl"]));
                _dgvDefenses.Rows.Add("Trebuchets", FormatNum(row["tre"]));

                // Populate Troops
                _dgvTroops.Rows.Clear();
                _dgvTroops.Rows.Add("Workers", FormatNum(row["wo"]));
                _dgvTroops.Rows.Add("Warriors", FormatNum(row["w"]));
                _dgvTroops.Rows.Add("Scouts", FormatNum(row["s"]));
                _dgvTroops.Rows.Add("Pikemen", FormatNum(row["p"]));
                _dgvTroops.Rows.Add("Swordsmen", FormatNum(row["sw"]));
                _dgvTroops.Rows.Add("Archers", FormatNum(row["a"]));
                _dgvTroops.Rows.Add("Cavalry", FormatNum(row["c"]));
                _dgvTroops.Rows.Add("Cataphracts", FormatNum(row["cata"]));
                _dgvTroops.Rows.Add("Transporters", FormatNum(row["t"]));
                _dgvTroops.Rows.Add("Ballistae", FormatNum(row["b"]));
                _dgvTroops.Rows.Add("Rams", FormatNum(row["r"]));
                _dgvTroops.Rows.Add("Catapults", FormatNum(row["cp"]));
            }

            // Populate Heroes
            string heroQuery = $"SELECT * FROM Heroes WHERE cityFieldId = {_fieldId} ORDER BY lvl DESC";
            DataTable heroData = _dbManager.ExecuteRawQuery(_serverName, heroQuery);
            _dgvHeroes.Rows.Clear();
            foreach (DataRow hRow in heroData.Rows)
            {
                _dgvHeroes.Rows.Add(hRow["heroName"]?.ToString(), hRow["lvl"]?.ToString(), hRow["pol"]?.ToString(), hRow["att"]?.ToString(), hRow["intel"]?.ToString());
            }

            // Clears any highlighted row left by the row additions above.
            _dgvResources.ClearSelection();
            _dgvDefenses.ClearSelection();
            _dgvTroops.ClearSelection();
            _dgvHeroes.ClearSelection();

            // Puts the caret at the start of each editor with nothing selected.
            _txtGoals.SelectionStart = 0; _txtGoals.SelectionLength = 0;
            _txtScripts.SelectionStart = 0; _txtScripts.SelectionLength = 0;
            _txtRunScript.SelectionStart = 0; _txtRunScript.SelectionLength = 0;
        }

        /// <summary>
        /// Returns "0" for null, DBNull or text that does not parse as a long. Values of a thousand
        /// or more are scaled to the largest matching suffix with up to two decimals, for example
        /// 1,500,000 becomes "1.5m" and 2,000 becomes "2k"; smaller and negative values use group
        /// separators, for example -5000 becomes "-5,000", following the current culture.
        /// </summary>
        private string FormatNum(object dbValue)
        {
            if (dbValue == DBNull.Value || dbValue == null) return "0";
            if (long.TryParse(dbValue.ToString(), out long num))
            {
                if (num >= 1_000_000_000_000) return (num / 1_000_000_000_000.0).ToString("0.##") + "t";
                if (num >= 1_000_000_000) return (num / 1_000_000_000.0).ToString("0.##") + "b";
                if (num >= 1_000_000) return (num / 1_000_000.0).ToString("0.##") + "m";
                if (num >= 1_000) return (num / 1_000.0).ToString("0.##") + "k";
                return num.ToString("N0");
            }
            return "0";
        }

        private void QueueCityCommand(string action, string payload)
        {
            // Blank or whitespace-only text is rejected before anything is serialised or queued.
            if (string.IsNullOrWhiteSpace(payload))
            {
                MessageBox.Show("Cannot send an empty payload.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The anonymous object is serialised with these property names, giving for example
                // {"TimeSlot":3,"Coords":"100,200","FieldId":7,"Content":"openGate"}.
                var cityInfo = new { TimeSlot = _timeSlot, Coords = _cityCoords, FieldId = _fieldId, Content = payload };
                string jsonPayload = JsonSerializer.Serialize(cityInfo);
                // Commands are addressed by the owner name read from the city row, with a fixed
                // prefix.
                string lordId = "LORD:" + _lordName;

                _dbManager.QueueCommand(_serverName, lordId, action, jsonPayload, null);

                // The baseline is replaced only after QueueCommand returns without throwing, so
                // the update button goes back to disabled; RUN_SCRIPT changes no baseline and
                // leaves the editor text as it is.
                if (action == "UPDATE_GOALS") { _originalGoals = payload; CheckIfModified("GOALS"); }
                else if (action == "UPDATE_SCRIPT") { _originalScripts = payload; CheckIfModified("SCRIPTS"); }

                MessageBox.Show($"Command [{action}] successfully queued for {_cityCoords} (Slot: {_timeSlot})!\n\nThe monitor bot for {_lordName} will pull and execute this on its next polling cycle.",
                                "Command Queued", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from serialising or queueing ends up here, and the baselines keep
                // their previous values, so the update button stays enabled.
                MessageBox.Show($"Failed to queue command: {ex.Message}", "C2 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The split container is the only control added to the form, so it sits at index 0.
            if (this.Controls[0] is SplitContainer mainSplit)
            {
                // The minimum sizes of 350 and 450 are set here, when the form has its full
                // 1050-pixel width, and the 525-pixel divider is set again within that width.
                mainSplit.Panel1MinSize = 350;
                mainSplit.Panel2MinSize = 450;
                mainSplit.SplitterDistance = 525;
            }
            // The grid selections are cleared again now that the form is displayed, since
            // LoadCityData cleared them before the form was shown.
            this.ActiveControl = _lblCityHeader;
            _dgvResources.ClearSelection();
            _dgvDefenses.ClearSelection();
            _dgvTroops.ClearSelection();
            _dgvHeroes.ClearSelection();
        }
    }
}
