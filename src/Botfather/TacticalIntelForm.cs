/*
 * Shows one server's stored scout and battle reports in a dark-themed window with two tabs, each
 * holding a read-only grid. The constructor builds every control and hooks LoadData to the form's
 * Load event, so the database is first queried when the form is shown. The Refresh button calls
 * the same LoadData again. LoadData binds each grid to a table fetched by server name and table
 * name, then adjusts columns by name. Both grids share one double-click handler, which reads the
 * clicked row's hidden ID and opens that report through the local report viewer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MibeFen.Services;

namespace Botfather
{
    public class TacticalIntelForm : Form
    {
        private MibeFen.Services.DatabaseManager _dbManager;
        /// <summary>
        /// The server name appears in the titles, is the key for both table queries and is the
        /// prefix of the report link. It must not be null, because InitializeUI calls ToUpper on
        /// it.
        /// </summary>
        private string _serverName;

        private TabControl _tabControl = new TabControl();
        private TabPage _tabScout = new TabPage("🔍 Scout Reports");
        private TabPage _tabBattle = new TabPage("⚔️ Battle Reports");

        private DataGridView _dgvScout = new DataGridView();
        private DataGridView _dgvBattle = new DataGridView();

        private Button _btnRefresh = new Button();

        public TacticalIntelForm(MibeFen.Services.DatabaseManager dbManager, string serverName)
        {
            _dbManager = dbManager;
            _serverName = serverName;

            // Controls are built before Load can fire, so LoadData always finds both grids already
            // created and placed in their tabs.
            InitializeUI();
            // Deferring the query to Load keeps the constructor itself from touching the database.
            Load += (s, e) => LoadData();
        }

        private void InitializeUI()
        {
            Text = "Tactical Intel - " + _serverName.ToUpper();
            Size = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 20, 20);
            ForeColor = Color.White;

            // Header
            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10) };
            Label title = new Label
            {
                Text = "INTEL DATABASE: " + _serverName.ToUpper(),
                ForeColor = Color.Gold,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 10)
            };

            _btnRefresh = new Button
            {
                Text = "🔄 Refresh Intel",
                Dock = DockStyle.Right,
                Width = 120,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnRefresh.FlatAppearance.BorderColor = Color.Gray;
            _btnRefresh.Click += (s, e) => LoadData();

            pnlTop.Controls.Add(title);
            pnlTop.Controls.Add(_btnRefresh);

            // Tabs
            _tabControl.Dock = DockStyle.Fill;
            _tabControl.ItemSize = new Size(150, 30);
            _tabControl.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            // Custom drawing to make tabs look clean without Windows 3D borders
            _tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            // Owner drawing paints each tab header itself. The selected tab gets a white fill and
            // the others a light gray fill, with the tab text drawn in black and centred in the
            // tab bounds.
            _tabControl.DrawItem += (s, e) => {
                Graphics g = e.Graphics;
                TabPage tab = _tabControl.TabPages[e.Index];
                Rectangle bounds = e.Bounds;
                Brush textBrush = (e.State & DrawItemState.Selected) == DrawItemState.Selected ? Brushes.White : Brushes.LightGray;
                g.FillRectangle(textBrush, bounds);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(tab.Text, e.Font, Brushes.Black, bounds, sf);
            };

            // Setup DataGridViews
            FormatGrid(_dgvScout);
            FormatGrid(_dgvBattle);

            // Add double click event for opening links
            _dgvScout.CellDoubleClick += Grid_CellDoubleClick;
            _dgvBattle.CellDoubleClick += Grid_CellDoubleClick;

            _tabScout.BackColor = Color.FromArgb(30, 30, 30);
            _tabScout.Controls.Add(_dgvScout);

            _tabBattle.BackColor = Color.FromArgb(30, 30, 30);
            _tabBattle.Controls.Add(_dgvBattle);

            _tabControl.TabPages.Add(_tabScout);
            _tabControl.TabPages.Add(_tabBattle);

            // The fill-docked tab control is added before the top-docked panel. Docking is laid
            // out from the last-added control, so the panel takes its 50 pixels first and the tabs
            // fill only the space below it.
            Controls.Add(_tabControl);
            Controls.Add(pnlTop);
        }

        /// <summary>
        /// Applies the shared flat dark style to a grid. It runs once per grid before any data is
        /// bound, so the default styles hold for whatever columns LoadData later generates.
        /// </summary>
        private void FormatGrid(DataGridView dgv)
        {
            dgv.Dock = DockStyle.Fill;
            dgv.AllowUserToAddRows = false;
            dgv.ReadOnly = true;
            dgv.RowHeadersVisible = false;
            dgv.BackgroundColor = Color.FromArgb(20, 20, 20);
            dgv.BorderStyle = BorderStyle.None;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            // Disable modern Windows drawing so our flat colors show
            dgv.EnableHeadersVisualStyles = false;

            // Fill mode spreads all columns across the grid width. LoadData takes the Fav column
            // out of this mode to give it a fixed width.
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.Font = new Font("Segoe UI", 9.5f);

            // Header Style
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gold;
            // The header's selection colour matches its normal colour, so a selected header keeps
            // the same look.
            dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.Black;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            // Row Style
            dgv.DefaultCellStyle.BackColor = Color.FromArgb(30, 30, 30);
            dgv.DefaultCellStyle.ForeColor = Color.White;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(60, 60, 60);
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            // Alternating rows are slightly darker than the default 30,30,30, which gives the grid
            // a striped look.
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(25, 25, 25);
        }

        /// <summary>
        /// Each call replaces both data sources, and the grids regenerate their columns from the
        /// new tables. The ID and Fav adjustments must therefore come after the assignments on
        /// every call, including refreshes.
        /// </summary>
        private void LoadData()
        {
            // Pull data straight from the manager
            _dgvScout.DataSource = _dbManager.GetServerDataTable(_serverName, "ScoutReports");
            _dgvBattle.DataSource = _dbManager.GetServerDataTable(_serverName, "BattleReports");

            // Hide ID column
            if (_dgvScout.Columns["ID"] != null) _dgvScout.Columns["ID"].Visible = false;
            if (_dgvBattle.Columns["ID"] != null) _dgvBattle.Columns["ID"].Visible = false;

            // Tidy up 'Fav' column if it exists
            if (_dgvScout.Columns["Fav"] != null) { _dgvScout.Columns["Fav"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; _dgvScout.Columns["Fav"].Width = 40; }
            if (_dgvBattle.Columns["Fav"] != null) { _dgvBattle.Columns["Fav"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; _dgvBattle.Columns["Fav"].Width = 40; }

            // Ensure nothing is accidentally selected right after loading
            _dgvScout.ClearSelection();
            _dgvBattle.ClearSelection();
        }

        /// <summary>
        /// Handles double-clicks for both grids; sender identifies which grid was clicked.
        /// </summary>
        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Ignore clicks on the header row
            if (e.RowIndex < 0) return;

            var dgv = (DataGridView)sender;
            // The ID cell is looked up by column name, so it can be read even though the column is
            // hidden.
            string reportId = dgv.Rows[e.RowIndex].Cells["ID"].Value.ToString();

            if (!string.IsNullOrEmpty(reportId))
            {
                // Formulate the local report viewer URL
                string reportUrl = "http://localhost:8025/reports?link=" + Uri.EscapeDataString(_serverName + "_" + reportId);
                // The link value is the server name and report ID joined by an underscore and
                // escaped as one query value. For server abc and report 42, the value sent is
                // abc_42.
                try
                {
                    // UseShellExecute lets the system hand the address to the default browser
                    // instead of treating it as an executable path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = reportUrl, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // A failure to launch is reported in a message box instead of being thrown, so
                    // the form stays open and usable.
                    MessageBox.Show("Failed to open browser: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
