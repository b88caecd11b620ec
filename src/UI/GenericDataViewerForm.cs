/*
 * Shows one table of per-server data in a read-only dark grid, with a text search, an optional
 * category dropdown and a sidebar of checkboxes that hide or show groups of columns. OnLoad
 * restores the saved position, then LoadData pulls the table from DatabaseManager, binds it,
 * rebuilds the checkboxes and applies each group's visibility, after which the width is recomputed
 * from the visible columns. ApplyFilter turns the search text and dropdown choice into a RowFilter
 * on the table's DefaultView, so filtering never re-queries the database. On closing, SaveLayout
 * stores window bounds and checkbox states in the shared settings under a key built from the data
 * type and server, which LoadSavedLayout reads back.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MibeFen.Services;
using System.Collections.Generic;

namespace MibeFen.UI
{
    /// <summary>
    /// Which query, dropdown and column groups apply is chosen by case-insensitive comparisons of
    /// the data type string throughout the class, so an unrecognised type shows its table with no
    /// field sidebar and no dropdown.
    /// </summary>
    public class GenericDataViewerForm : Form
    {
        private DataGridView _dgv;
        private TextBox _txtFilter;
        private DatabaseManager _dbManager;
        /// <summary>
        /// Both come from the constructor and together form the settings key; _dataType also
        /// selects the query, the dropdown options and the column groups.
        /// </summary>
        private string _server, _dataType;
        /// <summary>
        /// The last table loaded; the grid is bound to it and ApplyFilter narrows it through its
        /// DefaultView. It stays null until the first successful load, which ApplyFilter checks
        /// for.
        /// </summary>
        private DataTable _mainTable;
        /// <summary>
        /// Its parent is the sidebar panel, which LoadData hides when the data type has no column
        /// groups and AutoSizeWindowToFitGrid measures only while visible.
        /// </summary>
        private FlowLayoutPanel _flpFields; // Field Toggles
        /// <summary>
        /// Its text and colour are rewritten after every grid binding pass, turning red when no
        /// rows are shown.
        /// </summary>
        Label _lblRowCount = new Label();
        Panel _panelStatus = new Panel();

        // Sidebar Controls
        private Label _lblLastUpdated = new Label();
        /// <summary>
        /// Shown only for PrestigeMonitor and AllianceMembers; index 0 is the catch-all option,
        /// which ApplyFilter treats as no dropdown filter.
        /// </summary>
        private ComboBox _cmbDropdownFilter;
        /// <summary>
        /// Window state seen at the previous resize, letting OnResize detect the moment a maximized
        /// window is restored.
        /// </summary>
        private FormWindowState _lastWindowState;

        // --- DATA CATEGORIES ---
        private readonly Dictionary<string, (string[] Fields, bool DefValue)> _accountGroups =
            new Dictionary<string, (string[], bool)> {
                { "🆔 Identity", (new[] { "Email", "Password" }, false) },
                { "📦 Resources", (new[] { "Coins", "Nations", "On War Lvls", "Total Burn", "Total Res" }, true) },
                { "⚙️ Teleports", (new[] { "Adv Ports", "Rand Ports", "War Ports" }, false) },
                { "👤 Hero Items", (new[] { "Art of War", "Excalibur", "Wealth", "Ardee", "Crystal", "Mars", "Stone" }, false) },
                { "🛡️ Magic Items", (new[] { "Amplifier", "Broken Gates", "Endurance", "Fleet Feet", "Horde", "Lost", "Poison" }, false) }
            };

        /// <summary>
        /// Each entry maps a checkbox label to the grid column names it controls and to whether
        /// those columns are visible when no saved choice exists; the account, hero, prestige and
        /// alliance tables use the same shape. Names absent from the loaded table are skipped when
        /// toggling.
        /// </summary>
        private readonly Dictionary<string, (string[] Fields, bool DefValue)> _cityGroups =
            new Dictionary<string, (string[], bool)> {
                { "📦 Resources", (new[] { "Gold", "Food", "Wood", "Stone", "Iron", "Burn" }, true) },
                { "🛡️ Defense", (new[] { "Traps", "Abatis", "Arch. Tower", "Logs", "Treb" }, false) },
                { "⚔️ Troops", (new[] { "Worker", "Warrior", "Scout", "Pike", "Sword", "Archer", "Cav", "Cataphract", "Transporter", "Ballista", "Ram", "Catapult" }, false) },
                { "🎯 Goals", (new[] { "Goals" }, false) },
                { "📜 Script", (new[] { "Script" }, false) },
                { "📍 Misc.", (new[] { "Field ID", "Time Slot", "Prestige", "State", "Last Updated" }, false) }
            };

        private readonly Dictionary<string, (string[] Fields, bool DefValue)> _heroGroups =
            new Dictionary<string, (string[], bool)> {
                { "📍 Location", (new[] { "Hero ID", "Alliance", "City", "City Field ID" }, false) },
                { "📊 Basic Stats", (new[] { "Level", "Unapplied", "Politics", "Attack", "Intelligence" }, true) },
                { "✨ Buffs (days)", (new[] { "Wonder", "Art of War", "Excalibur" }, false) }
            };

        /// <summary>
        /// These column names match the aliases produced by the PrestigeMonitor query in LoadData.
        /// </summary>
        private readonly Dictionary<string, (string[] Fields, bool DefValue)> _prestigeGroups =
            new Dictionary<string, (string[], bool)> {
                { "👤 Player", (new[] { "Player", "Prestige" }, true) },
                { "🕒 Activity", (new[] { "Last Changed", "Status" }, true) }
            };

        /// <summary>
        /// The Alliance column is also what the AllianceMembers dropdown is built from and filtered
        /// on.
        /// </summary>
        private readonly Dictionary<string, (string[] Fields, bool DefValue)> _allianceMemberGroups =
            new Dictionary<string, (string[], bool)> {
                { "👤 Player", (new[] { "Local", "Alliance", "Lord", "Rank" }, true) },
                { "📊 Stats", (new[] { "Prestige", "Honor", "Pop", "Cities" }, true) },
                { "🕒 Tracking", (new[] { "Last Login", "Last Seen By Bot", "Notes" }, true) }
            };

        /// <summary>
        /// Only stores its arguments and builds controls; no data is read until OnLoad runs.
        /// </summary>
        public GenericDataViewerForm(DatabaseManager dbManager, string server, string dataType)
        {
            _dbManager = dbManager;
            _server = server;
            _dataType = dataType;

            // Title-case the data type so the title display looks clean
            string titleCasedType = char.ToUpper(dataType[0]) + dataType.Substring(1);
            // The first character is upper-cased, so dataType must have at least one character;
            // for example "heroes" gives "Heroes Viewer - " followed by the server name in upper
            // case.
            Text = $"{titleCasedType} Viewer - {_server.ToUpper()}";

            Size = new Size(1200, 700);
            BackColor = Color.FromArgb(25, 25, 25);
            ForeColor = Color.White;

            InitializeUI();

            // 🛠️ Trigger layout save when the window unloads or closes
            this.FormClosing += (s, e) => SaveLayout();
        }

        /// <summary>
        /// Builds every control once; the grid, combobox and field panel start empty and are filled
        /// later by LoadData.
        /// </summary>
        private void InitializeUI()
        {
            // Force the entire form background, including client area, to be pure black
            this.Padding = new Padding(10, 0, 10, 10);
            // Replaces the dark grey set in the constructor, since this runs after it.
            this.BackColor = Color.Black;

            // Holds the search box and the category dropdown, the second placed below the first at
            // y 52.
            Panel panelTop = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.Black };

            Label lblSearch = new Label { Text = "🔍 Search:", ForeColor = Color.White, Location = new Point(15, 18), AutoSize = true };
            _txtFilter = new TextBox { Location = new Point(95, 16), Width = 180, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            // Filtering runs on each keystroke against the in-memory table.
            _txtFilter.TextChanged += (s, e) => ApplyFilter();

            // Starts hidden along with the combobox; the VisibleChanged handler below keeps the
            // two in step.
            Label lblDropdown = new Label { Text = "📂 Category:", ForeColor = Color.White, Location = new Point(15, 54), AutoSize = true, Visible = false };
            _cmbDropdownFilter = new ComboBox
            {
                Location = new Point(95, 52),
                Width = 180,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.Gold,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            // Also fires when LoadData sets SelectedIndex, which is how the dropdown filter first
            // gets applied for the two data types that use it.
            _cmbDropdownFilter.SelectedIndexChanged += (s, e) => ApplyFilter();

            // Link visibility to the Label as well
            _cmbDropdownFilter.VisibleChanged += (s, e) => lblDropdown.Visible = _cmbDropdownFilter.Visible;

            panelTop.Controls.Add(lblSearch);
            panelTop.Controls.Add(_txtFilter);
            panelTop.Controls.Add(lblDropdown);
            panelTop.Controls.Add(_cmbDropdownFilter);

            // 🛠️ [BOOSTED & UNCLIPPED] Dedicated Sidebar Panel
            Panel panelSidebar = new Panel
            {
                Dock = DockStyle.Right,
                Width = 135,
                BackColor = Color.Black,
                Padding = new Padding(10)
            };

            // --- ADDON PICTURE BOX LOGO ---
            PictureBox picLogo = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = 65,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand
            };
            // A missing or unreadable logo leaves the picture box empty rather than stopping the
            // form from opening.
            try
            {
                string logoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "MibeFen-logo.png");
                if (System.IO.File.Exists(logoPath))
                {
                    picLogo.Image = Image.FromFile(logoPath);
                    // Image.FromFile keeps the file open until the image is disposed, so the image
                    // is released together with the form.
                    this.Disposed += (s, e) => picLogo.Image?.Dispose();
                }
            }
            catch { }

            // --- PREMIUM SUPPORT LINK ---
            LinkLabel linkSupport = new LinkLabel
            {
                Text = "Premium Support",
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Color.LimeGreen,
                ActiveLinkColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                LinkBehavior = LinkBehavior.HoverUnderline
            };

            // Unified open event for both logo & link
            EventHandler openUrl = (s, e) =>
            {
                // Hands the address to the shell so the default browser opens it; any failure to
                // launch is ignored.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://support.example/premium-support/",
                        UseShellExecute = true
                    });
                }
                catch { }
            };
            linkSupport.Click += openUrl;
            picLogo.Click += openUrl;

            // --- FIELDS HEADER ---
            Label lblFieldsHeader = new Label
            {
                Text = "FIELDS",
                Dock = DockStyle.Top,
                Height = 40,
                ForeColor = Color.Gold,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.BottomCenter
            };

            // --- FIELD CHECKBOXES ---
            _flpFields = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                ForeColor = Color.White,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };

            // Donate Button (Anchored to Bottom)
            PictureBox btnDonate = new PictureBox { Dock = DockStyle.Bottom, Height = 45, SizeMode = PictureBoxSizeMode.CenterImage, Cursor = Cursors.Hand, Padding = new Padding(0, 0, 10, 5) };
            // Registered before loading, so whichever image ends up assigned, the file or the
            // fallback bitmap, is disposed with the form.
            this.Disposed += (s, e) => btnDonate.Image?.Dispose();
            try
            {
                string donatePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "btn_donate_LG.gif");
                // A missing file is turned into an exception on purpose, so the same catch builds
                // the fallback image.
                if (System.IO.File.Exists(donatePath)) btnDonate.Image = Image.FromFile(donatePath);
                else throw new Exception();
            }
            catch
            {
                // The fallback is a 100 by 30 grey bitmap with DONATE drawn centred in yellow.
                Bitmap fallback = new Bitmap(100, 30);
                using (Graphics g = Graphics.FromImage(fallback)) { g.Clear(Color.FromArgb(64, 64, 64)); g.DrawString("DONATE", new Font("Segoe UI", 10, FontStyle.Bold), Brushes.Yellow, new RectangleF(0, 0, 100, 30), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }); }
                btnDonate.Image = fallback;
            }
            // Same shell launch pattern as the logo and support link, with errors ignored.
            btnDonate.Click += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://support.example/donate", UseShellExecute = true }); } catch { } };

            _lblLastUpdated.Text = "Last Updated:\n--:--:--";
            _lblLastUpdated.ForeColor = Color.Gray;
            _lblLastUpdated.Font = new Font("Consolas", 8, FontStyle.Bold);
            _lblLastUpdated.AutoSize = false;
            _lblLastUpdated.Dock = DockStyle.Bottom;
            _lblLastUpdated.Height = 35;
            _lblLastUpdated.TextAlign = ContentAlignment.MiddleCenter;
            _lblLastUpdated.Cursor = Cursors.Hand;
            _lblLastUpdated.Click += (s, e) =>
            {
                // Clicking the timestamp reloads the data synchronously; on success LoadData
                // replaces this text with the new time in green.
                _lblLastUpdated.Text = "Refreshing...";
                _lblLastUpdated.ForeColor = Color.Yellow;
                LoadData(); // Trigger your existing data refresh logic
            };

            // 🛠️ Assemble sidebar in exact sequence to stop clipping
            panelSidebar.Controls.Add(_flpFields);
            // Docked controls are laid out from the back of the z-order to the front, so the adds
            // and reorderings below decide which control claims space first.
            panelSidebar.Controls.Add(lblFieldsHeader);
            panelSidebar.Controls.Add(_lblLastUpdated);
            panelSidebar.Controls.Add(btnDonate);
            panelSidebar.Controls.Add(linkSupport);
            panelSidebar.Controls.Add(picLogo);

            // Pin proper layering stack indices
            picLogo.BringToFront();
            linkSupport.BringToFront();
            lblFieldsHeader.BringToFront();

            _lblLastUpdated.SendToBack();
            btnDonate.SendToBack();
            // Resulting order from front to back is fields, header, link, logo, timestamp, donate:
            // the donate image takes the bottom edge first, the timestamp sits above it, logo,
            // link and header stack down from the top, and the fields panel fills what remains.
            _flpFields.BringToFront();

            // Columns size to the cells currently on screen, the same mode AutoSizeWindowToFitGrid
            // measures with.
            _dgv = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.Black, ForeColor = Color.White, GridColor = Color.FromArgb(35, 35, 35), BorderStyle = BorderStyle.None, AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };

            _dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            _dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gold;
            _dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.Black;
            _dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _dgv.ColumnHeadersHeight = 35;

            _dgv.DefaultCellStyle.BackColor = Color.FromArgb(20, 20, 20);
            _dgv.DefaultCellStyle.ForeColor = Color.White;
            _dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 50, 50);
            _dgv.DefaultCellStyle.SelectionForeColor = Color.Gold;

            _dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(15, 15, 15);
            _dgv.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 50, 50);
            _dgv.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.Gold;

            _dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            // With AllowUserToAddRows off there is no placeholder row, so RowCount equals the
            // records the grid holds, which with a RowFilter set are the matching ones; selection
            // is cleared so no row starts highlighted after binding.
            _dgv.DataBindingComplete += (s, e) => {
                int count = _dgv.RowCount;
                _dgv.ClearSelection();

                // N0 adds group separators, for example 1234 shows as 1,234 in an English culture.
                string countText = $"DISPLAYING: {count:N0} RECORDS ⓘ";
                _lblRowCount.Text = countText;
                _lblRowCount.ForeColor = count == 0 ? Color.Red : Color.LimeGreen;
            };

            // Calls your custom status panel builder
            SetupBottomPanel();

            // Add primary windows controls to the root daughter form
            Controls.Add(_dgv);
            Controls.Add(panelSidebar);
            Controls.Add(panelTop);

            // Enforce docking stack execution control order
            _dgv.BringToFront();
            // Front-to-back order becomes grid, status bar, top panel, sidebar; docking from the
            // back, the sidebar takes the full right edge, the top panel spans the remaining
            // width, the status bar takes the bottom, and the grid fills the middle.
            _panelStatus.SendToBack();
            panelTop.SendToBack();
            panelSidebar.SendToBack();
        }

        /// <summary>
        /// Styles the shared row-count label and status panel and adds the panel to the form; its
        /// final stacking is set afterwards in InitializeUI.
        /// </summary>
        private void SetupBottomPanel()
        {
            _panelStatus.Dock = DockStyle.Bottom; _panelStatus.Height = 35; _panelStatus.BackColor = Color.Black; _panelStatus.Padding = new Padding(10, 0, 10, 0);
            _lblRowCount.Text = "DISPLAYING: 0 RECORDS ⓘ";
            _lblRowCount.ForeColor = Color.LimeGreen;
            _lblRowCount.Font = new Font("Consolas", 10, FontStyle.Bold);
            _lblRowCount.TextAlign = ContentAlignment.MiddleCenter;
            _lblRowCount.Dock = DockStyle.Fill;
            _lblRowCount.Cursor = Cursors.Help;

            // The tooltip appears after 0.4 seconds and stays up for 15 seconds.
            ToolTip t = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400, ReshowDelay = 500, ShowAlways = true, ToolTipIcon = ToolTipIcon.Info, ToolTipTitle = "Data Filtering Information" };
            t.SetToolTip(_lblRowCount, "This number shows how many items currently match your search criteria.\n\n" + "• Results are updated instantly as you type in the filter box.\n" + "• Use the 'FIELDS' panel on the right to toggle column visibility.\n" + "• Click the refresh button (if available) to pull the latest database changes.");
            _panelStatus.Controls.Add(_lblRowCount);
            Controls.Add(_panelStatus);
            _panelStatus.BringToFront();
        }

        /// <summary>
        /// Sets only the form width, from the preferred widths of the visible grid columns plus the
        /// sidebar and window borders, clamped between 400 pixels and 40 pixels narrower than the
        /// working area of the current screen; height is left alone.
        /// </summary>
        private void AutoSizeWindowToFitGrid()
        {
            // With no columns bound there is nothing to measure, so the width is kept.
            if (_dgv.Columns.Count == 0) return;

            int totalWidthNeeded = 0;

            // Hidden columns add nothing, so unchecking a group narrows the window.
            foreach (DataGridViewColumn col in _dgv.Columns)
            {
                // If the column is currently hidden by your checkboxes, it shouldn't count toward the width
                if (!col.Visible) continue;

                // Measure the width needed for this column based on its contents and header text
                totalWidthNeeded += col.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCells, true);
            }

            // Add a safety buffer for DataGridView borders, row header, and the vertical scrollbar
            totalWidthNeeded += SystemInformation.VerticalScrollBarWidth + 5;

            // 1. Find out how wide the side panel (Fields + Donate) currently is
            int sidebarWidth = (_flpFields.Parent != null && _flpFields.Parent.Visible) ? _flpFields.Parent.Width : 0;

            // 2. Measure the total non-client area (window borders, title bar) to factor in exactly how wide the border chrome is
            int horizontalBorderChrome = this.Width - this.ClientSize.Width + this.Padding.Left + this.Padding.Right;

            // 3. Calculate the target total form width: Grid Width + Sidebar Width + Window Chrome
            int targetWidth = totalWidthNeeded + sidebarWidth + horizontalBorderChrome;

            // --- SMART SCREEN CLAMPING ensures it never scales wider than your actual monitor ---
            int screenWidth = Screen.FromControl(this).WorkingArea.Width;
            // Worked example: visible columns of 300, 200 and 150 plus a 17 pixel scrollbar and 5
            // give 672; with the 135 pixel sidebar and, say, 36 pixels of borders and padding the
            // target is 843, kept on a 1920 pixel working area but cut to 760 on an 800 pixel one.
            targetWidth = Math.Min(targetWidth, screenWidth - 40);

            // Ensure a safety threshold of a minimum 400px width so it never looks pinched
            targetWidth = Math.Max(targetWidth, 400);

            this.Width = targetWidth;
        }

        /// <summary>
        /// Reloads the table, resets the dropdown, rebinds the grid and rebuilds the field
        /// checkboxes; any exception ends the reload with a message box, keeping whatever was
        /// already updated.
        /// </summary>
        private void LoadData()
        {
            try
            {
                if (_dataType.Equals("PrestigeMonitor", StringComparison.OrdinalIgnoreCase))
                {
                    // Status is computed by SQLite: julianday differences are in days, so times 24
                    // gives hours; under one hour reads "Active Now", otherwise the whole number
                    // of days, for example 36 hours is 1.5 days, cast to 1, shown as "1 days ago".
                    string query = @"
                        SELECT 
                            lordName as [Player], 
                            prestige as [Prestige], 
                            lastUpdated as [Last Changed],
                            CASE 
                                WHEN (julianday('now') - julianday(lastUpdated)) * 24 < 1 THEN 'Active Now'
                                ELSE CAST(julianday('now') - julianday(lastUpdated) AS INTEGER) || ' days ago'
                            END as [Status]
                        FROM PrestigeMonitor
                        ORDER BY prestige DESC;";

                    _mainTable = _dbManager.ExecuteRawQuery(_server, query);
                }
                else
                {
                    // Every other data type goes through the generic per-server table loader.
                    _mainTable = _dbManager.GetServerDataTable(_server, _dataType);
                }

                _lblLastUpdated.Text = $"Last Updated:\n{DateTime.Now:HH:mm:ss}";
                _lblLastUpdated.ForeColor = Color.LimeGreen;

                // Clearing drops the selection to -1, so the SelectedIndex assignment below is a
                // real change and raises SelectedIndexChanged, which runs ApplyFilter.
                _cmbDropdownFilter.Items.Clear();

                // --- 🌐 SETUP DROPDOWN FILTER LOGIC ---
                if (_dataType.Equals("PrestigeMonitor", StringComparison.OrdinalIgnoreCase))
                {
                    _cmbDropdownFilter.Visible = true;
                    // Option order matters: index 0 means no filter, and ApplyFilter picks the
                    // time window from words in the chosen text.
                    _cmbDropdownFilter.Items.AddRange(new string[] { "All Activity", "Active (< 1 Hour)", "Recent (< 1 Day)", "Last Week (< 7 Days)", "Inactive (> 7 Days)" });
                    _cmbDropdownFilter.SelectedIndex = 0;
                }
                else if (_dataType.Equals("AllianceMembers", StringComparison.OrdinalIgnoreCase))
                {
                    _cmbDropdownFilter.Visible = true;
                    _cmbDropdownFilter.Items.Add("All Alliances");

                    // Dynamically scan rows for unique alliances
                    if (_mainTable != null)
                    {
                        // Rows with a null or empty Alliance are left out and duplicates collapse
                        // to one sorted entry; a table without an Alliance column throws here and
                        // ends in the error message.
                        var uniqueAlliances = _mainTable.AsEnumerable().Select(r => r["Alliance"]?.ToString()).Where(a => !string.IsNullOrEmpty(a)).Distinct().OrderBy(a => a).ToArray();

                        _cmbDropdownFilter.Items.AddRange(uniqueAlliances);
                    }
                    _cmbDropdownFilter.SelectedIndex = 0;
                }
                else
                {
                    // No dropdown for this type, so the filter is applied directly to keep any
                    // search text in force after a reload.
                    _cmbDropdownFilter.Visible = false;
                    ApplyFilter();
                }

                // --- INJECT DATA INTO UI ---
                _dgv.DataSource = _mainTable;

                // Layout is suspended while the checkboxes are replaced so the panel is laid out
                // once at the end.
                _flpFields.SuspendLayout();
                // Current ticks are captured before the old boxes are destroyed, so a refresh
                // keeps the user's choices instead of reverting to what was saved.
                var currentChoices = _flpFields.Controls.OfType<CheckBox>().ToDictionary(c => c.Text, c => c.Checked);
                // Each old box is disposed together with its own font, since every box below gets
                // a new one.
                foreach (Control c in _flpFields.Controls.Cast<Control>().ToList()) { Font f = c.Font; c.Dispose(); f.Dispose(); }
                _flpFields.Controls.Clear();

                var activeGroupMapping = GetActiveMapping();
                ViewerSettings savedSettings = LoadSavedLayout();
                // Only the first load, when no boxes exist yet, relies on the saved settings.
                if (currentChoices.Count > 0) savedSettings.ColumnVisibility = currentChoices;

                if (activeGroupMapping != null)
                {
                    // The whole sidebar is shown or hidden through the panel's parent, which
                    // AutoSizeWindowToFitGrid also checks.
                    _flpFields.Parent.Visible = true;

                    foreach (var group in activeGroupMapping)
                    {
                        // A saved choice for the group label wins; a group never saved uses its
                        // default, so in Cities only the Resources group starts visible.
                        bool isGroupVisible = savedSettings.ColumnVisibility.ContainsKey(group.Key) ? savedSettings.ColumnVisibility[group.Key] : group.Value.DefValue;

                        // 🛠️ CUSTOM FLATSTYLE CHECKBOX HOOK
                        CheckBox chk = new CheckBox
                        {
                            Text = group.Key,
                            Checked = isGroupVisible,
                            AutoSize = true,
                            ForeColor = Color.White,
                            Font = new Font("Segoe UI", 9),
                            Margin = new Padding(2, 4, 2, 4),
                            Cursor = Cursors.Hand
                        };

                        // 🛠️ Paint custom 3D beveled checkbox squares
                        chk.Paint += (s, ev) =>
                        {
                            // The box is painted by hand: the background is cleared, a 14 pixel
                            // square is centred vertically, for example a 23 pixel tall box puts
                            // it at y 4, and the text starts at x 20.
                            ev.Graphics.Clear(Color.Black);

                            int boxSize = 14;
                            Rectangle boxRect = new Rectangle(0, (chk.Height - boxSize) / 2, boxSize, boxSize);

                            ev.Graphics.FillRectangle(Brushes.Black, boxRect);
                            ev.Graphics.DrawRectangle(Pens.White, boxRect);

                            if (chk.Checked)
                            {
                                using (Pen checkPen = new Pen(Color.LimeGreen, 2.5f))
                                {
                                    // The tick is a short stroke down to a bottom point followed
                                    // by a longer stroke up to the right, inside the square.
                                    ev.Graphics.DrawLine(checkPen, boxRect.X + 3, boxRect.Y + 7, boxRect.X + 6, boxRect.Y + 11);
                                    ev.Graphics.DrawLine(checkPen, boxRect.X + 6, boxRect.Y + 11, boxRect.X + 12, boxRect.Y + 3);
                                }
                            }

                            TextRenderer.DrawText(ev.Graphics, chk.Text, chk.Font, new Point(20, (chk.Height - chk.Font.Height) / 2), Color.White);
                        };

                        chk.CheckedChanged += (s, ev) =>
                        {
                            // 🛠️ Defer the grid rearrangement until after the checkbox's 
                            // native mouse-click processing loop finishes to prevent recursion.
                            BeginInvoke(new Action(() =>
                            {
                                // Reads chk.Checked when the queued call runs, so it toggles using
                                // the box's state at that moment.
                                ToggleCategory(chk.Text, chk.Checked);
                                AutoSizeWindowToFitGrid(); // Expand/shrink window immediately when columns change
                            }));
                        };

                        _flpFields.Controls.Add(chk);
                        // Applies the starting state directly, since Checked was set in the
                        // initializer before the CheckedChanged handler was attached and so raised
                        // nothing.
                        ToggleCategory(group.Key, isGroupVisible);
                    }
                }
                else
                {
                    _flpFields.Parent.Visible = false;
                }

                _flpFields.ResumeLayout();
                // Re-fits column widths to the visible cells once every group has been applied.
                _dgv.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            }
            catch (Exception ex)
            {
                // The form stays open after the message.
                MessageBox.Show($"Error loading {_dataType}: " + ex.Message, "Data Error");
            }
        }


        /// <summary>
        /// Returns the group table for the current data type, or null for types without column
        /// groups, which callers treat as no sidebar and no toggling.
        /// </summary>
        private Dictionary<string, (string[] Fields, bool DefValue)> GetActiveMapping()
        {
            if (_dataType.Equals("AccountInfo", StringComparison.OrdinalIgnoreCase)) return _accountGroups;
            if (_dataType.Equals("Cities", StringComparison.OrdinalIgnoreCase)) return _cityGroups;
            if (_dataType.Equals("Heroes", StringComparison.OrdinalIgnoreCase)) return _heroGroups;
            if (_dataType.Equals("PrestigeMonitor", StringComparison.OrdinalIgnoreCase)) return _prestigeGroups;
            if (_dataType.Equals("AllianceMembers", StringComparison.OrdinalIgnoreCase)) return _allianceMemberGroups;
            return null;
        }

        /// <summary>
        /// Shows or hides each grid column listed under a group label; an unknown label, a type
        /// without groups and column names absent from the grid are all skipped.
        /// </summary>
        private void ToggleCategory(string category, bool isVisible)
        {
            // 🛠️ Prevent accessing handles if this form is already closing or disposed
            if (this.IsDisposed || !this.IsHandleCreated) return;

            var activeGroupMapping = GetActiveMapping();
            if (activeGroupMapping == null || !activeGroupMapping.ContainsKey(category)) return;

            var fieldsToToggle = activeGroupMapping[category].Fields;

            foreach (string colName in fieldsToToggle)
            {
                if (_dgv.Columns.Contains(colName))
                {
                    _dgv.Columns[colName].Visible = isVisible;
                }
            }
        }

        /// <summary>
        /// Builds a DataView RowFilter by joining the search and dropdown clauses with AND; when
        /// neither applies, the filter is cleared and every row shows.
        /// </summary>
        private void ApplyFilter()
        {
            if (_mainTable == null)
            {
                return;
            }

            var filterClauses = new System.Collections.Generic.List<string>();

            // 1. Handle Word Search filter
            string search = _txtFilter.Text.Trim().Replace("'", "''");
            // Single quotes were doubled for the string literal, and here [, ], * and % are each
            // wrapped in brackets so LIKE treats them as literal characters; for example 50%
            // becomes 50[%].
            search = System.Text.RegularExpressions.Regex.Replace(search, @"[\[\]\*%]", "[$0]");
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search is an OR across string-typed columns only, so numeric and date
                // columns are never matched; "bob" yields one LIKE '%bob%' test per text column.
                var columnFilters = _mainTable.Columns.Cast<DataColumn>()
                                    .Where(c => c.DataType == typeof(string))
                                    .Select(c => $"[{c.ColumnName}] LIKE '%{search}%'");

                filterClauses.Add($"({string.Join(" OR ", columnFilters)})");
            }

            // 2. Handle Dropdown Filter context-switches
            if (_cmbDropdownFilter.Visible && _cmbDropdownFilter.SelectedIndex > 0)
            {
                // Uses the displayed text of the selected item, which for AllianceMembers is the
                // alliance name itself.
                string selectedOption = _cmbDropdownFilter.Text;

                if (_dataType.Equals("AllianceMembers", StringComparison.OrdinalIgnoreCase))
                {
                    filterClauses.Add($"[Alliance] = '{selectedOption.Replace("'", "''")}'");
                }
                else if (_dataType.Equals("PrestigeMonitor", StringComparison.OrdinalIgnoreCase))
                {
                    DateTime now = DateTime.Now;
                    // Contains is case-sensitive, so "Inactive" does not pass the "Active" test
                    // and reaches its own branch.
                    if (selectedOption.Contains("Active"))
                    {
                        // Each window is a cutoff relative to the local clock, written as a
                        // sortable timestamp; at 14:30 the "Active" choice keeps rows changed
                        // since 13:30 the same day.
                        filterClauses.Add($"[Last Changed] >= '{now.AddHours(-1):yyyy-MM-dd HH:mm:ss}'");
                    }
                    else if (selectedOption.Contains("Recent"))
                    {
                        filterClauses.Add($"[Last Changed] >= '{now.AddDays(-1):yyyy-MM-dd HH:mm:ss}'");
                    }
                    else if (selectedOption.Contains("Last Week"))
                    {
                        filterClauses.Add($"[Last Changed] >= '{now.AddDays(-7):yyyy-MM-dd HH:mm:ss}'");
                    }
                    else if (selectedOption.Contains("Inactive"))
                    {
                        // Rows with no Last Changed value count as inactive.
                        filterClauses.Add($"([Last Changed] < '{now.AddDays(-7):yyyy-MM-dd HH:mm:ss}' OR [Last Changed] IS NULL)");
                    }
                }
            }

            // 3. Apply combined expression block to grid view instance
            _mainTable.DefaultView.RowFilter = filterClauses.Count > 0 ? string.Join(" AND ", filterClauses) : string.Empty;
        }

        /// <summary>
        /// Stores the checkbox states and window bounds in the shared settings under the
        /// lower-cased key generic_{type}_{server}, replacing any earlier entry for the same pair.
        /// </summary>
        private void SaveLayout()
        {
            ViewerSettings currentSettings = new ViewerSettings
            {
                // Enumerate sidebar check machines to map active structural column mappings
                ColumnVisibility = _flpFields.Controls.OfType<CheckBox>().ToDictionary(c => c.Text, c => c.Checked)
            };

            Models.AppSettings settings = Services.SettingsManager.Load(_dbManager);
            if (settings.FormLayouts == null) settings.FormLayouts = new Dictionary<string, Models.WindowLayout>();

            // Built the same way in LoadSavedLayout; both must match for the layout to be found
            // again.
            string key = $"generic_{_dataType}_{_server}".ToLower();

            // A minimized window keeps the previously saved layout, so minimized bounds are never
            // stored.
            if (this.WindowState == FormWindowState.Minimized) return;

            settings.FormLayouts[key] = new Models.WindowLayout
            {
                X = this.Location.X,
                Y = this.Location.Y,
                Width = this.Width,
                Height = this.Height,
                State = (int)this.WindowState,
                CustomData = System.Text.Json.JsonSerializer.Serialize(currentSettings)
            };
            Services.SettingsManager.Save(settings);
        }

        /// <summary>
        /// Returns the saved checkbox states together with the saved bounds for this type and
        /// server; a missing entry gives a fresh ViewerSettings, and unreadable custom data still
        /// keeps the bounds with default column choices.
        /// </summary>
        private ViewerSettings LoadSavedLayout()
        {
            Models.AppSettings s = Services.SettingsManager.Load(_dbManager);
            string key = $"generic_{_dataType}_{_server}".ToLower();

            if (s.FormLayouts != null && s.FormLayouts.TryGetValue(key, out var l))
            {
                try
                {
                    // A null deserialization result falls back to defaults before the saved bounds
                    // are copied in.
                    var deserialized = System.Text.Json.JsonSerializer.Deserialize<ViewerSettings>(l.CustomData) ?? new ViewerSettings();
                    // Sync physical position properties loaded from the collection back into the UI wrapper class
                    deserialized.X = l.X;
                    deserialized.Y = l.Y;
                    deserialized.Width = l.Width;
                    deserialized.Height = l.Height;
                    return deserialized;
                }
                catch
                {
                    return new ViewerSettings { X = l.X, Y = l.Y, Width = l.Width, Height = l.Height };
                }
            }
            // Return clean default settings
            return new ViewerSettings();
        }

        /// <summary>
        /// Only the change from maximized back to normal triggers a refit, deferred until the
        /// restore has finished.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Triggered when user changes window size manually via edge dragging or maximize button clicks
            if (this._lastWindowState == FormWindowState.Maximized && WindowState == FormWindowState.Normal)
            {
                // This triggers exactly once per 'un-maximize' drag click.
                this.BeginInvoke(new Action(() =>
                    {
                        this.AutoSizeWindowToFitGrid();
                    }));
            }

            // Recorded on every resize so the next call can compare against it.
            _lastWindowState = WindowState;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 1. Read the database layout first before showing the window
            ViewerSettings settings = LoadSavedLayout();

            // Check if this is truly the first time this window type has ever loaded
            // By verifying if the X/Y track remains at our clean default of -1
            bool isFirstLoad = settings.X == -1 && settings.Y == -1;

            if (!isFirstLoad)
            {
                // 2. Instantly seed the desktop placement properties from the DB records
                this.StartPosition = FormStartPosition.Manual;
                // Only position and height are restored; the width is recomputed from the grid
                // once the data is loaded.
                this.Location = new Point(settings.X, settings.Y);
                this.Height = settings.Height;

                // If the window ended up parked outside the bounds of all connected monitors, center it back
                bool isWindowVisible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(this.Bounds));
                // When no screen's working area overlaps the restored bounds, the window is
                // centred instead.
                if (!isWindowVisible)
                {
                    this.CenterToParent();
                }
            }

            // 3. Load the actual datagrid data
            LoadData();

            // 4. Run the auto-resize snap loop after initialization completes
            this.BeginInvoke(new Action(() =>
            {
                // Deferred so it runs after loading has finished and the bound columns have
                // measurable widths; a first-time window is centred only after its width is final.
                this.AutoSizeWindowToFitGrid();

                // If it was a first run, calculate the final width before centering
                if (isFirstLoad)
                {
                    this.CenterToParent();
                }
            }));
        }
    }
}
