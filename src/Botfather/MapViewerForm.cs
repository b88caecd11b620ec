/*
 * Loads one server's scanned map tiles into a single DataTable and shows that table two ways: in a
 * sortable grid and as a ScottPlot map of one-unit squares. The sidebar inputs (state, tile type,
 * lord and alliance text, level) all lead to LoadMapDataAsync. It queries the database on a worker
 * thread, rebuilds the grid columns and fills a coordinate lookup. It then sets an in-memory
 * RowFilter that both the grid and RedrawMapFromFilteredData read. The _isInitializing flag gates
 * every input handler, so when code changes one control it does not set off a chain of reloads.
 * Mouse handlers turn plot pixels back into grid cells using the same Y flip used for drawing, and
 * inputs and window bounds are saved as JSON on close and restored in OnLoad before the first
 * load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using ScottPlot; 
using Label = System.Windows.Forms.Label;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Drawing.Image;
using FontFamily = System.Drawing.FontFamily;
using MibeFen.Services; 
using MibeFen.Models;
using System.Text.Json;

namespace Botfather
{
    /// <summary>
    /// All view state lives in instance fields that the UI thread mutates. The async load resumes
    /// on the UI thread after its awaited query, so the grid, plot, lookup and rectangle lists are
    /// only ever rebuilt there.
    /// </summary>
    public class MapViewerForm : Form
    {
        private Panel pnlMaster; 
        private Panel pnlGridContainer; 
        private Panel pnlMapContainer; 
        private Button btnTabGrid;
        private Button btnTabMap;
        private DataGridView dgvMapData; 
        private ScottPlot.WinForms.FormsPlot mapPlot; 
        
        /// <summary>
        /// Database access goes only through this manager: the map query, the owned-city id set,
        /// the settings store and the city command window all receive it.
        /// </summary>
        private DatabaseManager _dbManager;
        private string _serverName;
        /// <summary>
        /// Starts true so that events raised while InitializeUI builds the controls and OnLoad
        /// restores them are ignored. OnLoad clears it just before the first load, and handlers set
        /// it briefly around programmatic selection changes.
        /// </summary>
        private bool _isInitializing = true; 
        
        private ContextMenuStrip _mapMenu;

        /// <summary>
        /// Holds the NPC squares drawn in the current redraw, so that UpdateMapVisibility can hide
        /// or show them as a group when the zoom changes. Player cities are never added to either
        /// list, so they stay visible at every zoom level.
        /// </summary>
        private List<ScottPlot.Plottables.Rectangle> _npcRects = new List<ScottPlot.Plottables.Rectangle>();
        /// <summary>
        /// Holds the flat squares and the terrain squares of types 1 to 6, hidden together with the
        /// NPC squares when zoomed out.
        /// </summary>
        private List<ScottPlot.Plottables.Rectangle> _valRects = new List<ScottPlot.Plottables.Rectangle>();
        private Label _lblHoverInfo = new Label();
        
        /// <summary>
        /// Holds the colour hex strings used for drawing and hover text, plus the inputs and window
        /// bounds that persist between sessions. OnLoad replaces it with the saved copy, and
        /// SaveLayout writes the current inputs back into it.
        /// </summary>
        private MapViewerSettings _mapSettings = new MapViewerSettings();
        
        // For Cross-Referencing Cities with MyCities DB
        private HashSet<int> _myCityFieldIds = new HashSet<int>();
        /// <summary>
        /// Maps a packed (X, Y) key to its row from the full, unfiltered query result. Hover and
        /// right-click therefore find a tile even when the current type or level filter keeps it
        /// off the drawn map.
        /// </summary>
        private Dictionary<long, DataRow> _tileLookup = new Dictionary<long, DataRow>();
        /// <summary>
        /// Remembers the last hovered cell so repeated mouse moves inside one cell skip the label
        /// update. (-1, -1) means no cell, which forces the next in-bounds move to refresh.
        /// </summary>
        private Point _lastHoveredGrid = new Point(-1, -1);
        private int _loadVersion;
// --- SEARCH CONTROLS ---
        private TextBox _txtLordSearch = new TextBox();
        private TextBox _txtAllianceSearch = new TextBox();
        private Label _lblLastUpdated = new Label();
        private Label _lblLord = new Label(); 
        private Label _lblAlliance = new Label(); 

        // ORDER: State -> Type -> Level
        private Label _lblLevel = new Label();        
        private Label _lblFilter = new Label();       
        private ComboBox _cmbLevel = new ComboBox();  
        private CheckBox _chkCrappy = new CheckBox(); 
        private ComboBox _cmbFilter = new ComboBox(); 
        private Label _lblRowCount = new Label();
        private Panel _panelStatus = new Panel();
        private Panel _pnlSpacer = new Panel();
        private Button _btnSearch = new Button();
        
// --- STATE & NAV VARIABLES ---
        private static int _lastSelectedStateIndex = 1; // Default to Friesland
        private ComboBox _cmbState = new ComboBox();
        private Button btnNorth = new Button();
        private Button btnSouth = new Button();
        private Button btnEast = new Button();
        private Button btnWest = new Button();
        
        /// <summary>
        /// The world is a 4 by 4 grid of 200 by 200 tile blocks with inclusive bounds, listed row
        /// by row from the top left. UpdateNavButtons finds neighbours by index arithmetic (±1
        /// across, ±4 down), so this order must stay row-major. Each entry's state combo index is
        /// its array index plus 1.
        /// </summary>
        private readonly (string Name, int MinX, int MaxX, int MinY, int MaxY)[] _evonyStates = new[] {
            ("Friesland", 0, 199, 0, 199), ("Saxony", 200, 399, 0, 199), ("North March", 400, 599, 0, 199), ("Bohemia", 600, 799, 0, 199),
            ("Lower Lorraine", 0, 199, 200, 399), ("Franconia", 200, 399, 200, 399), ("Thuringia", 400, 599, 200, 399), ("Moravia", 600, 799, 200, 399),
            ("Upper Lorraine", 0, 199, 400, 599), ("Swabia", 200, 399, 400, 599), ("Bavaria", 400, 599, 400, 599), ("Carinthia", 600, 799, 400, 599),
            ("Burgundy", 0, 199, 600, 799), ("Lombardy", 200, 399, 600, 799), ("Tuscany", 400, 599, 600, 799), ("Romagna", 600, 799, 600, 799)
        };
        /// <summary>
        /// Overwrites each item's ForeColor just before the base class draws the text. Every item
        /// in a menu using this renderer therefore draws in lime green, whatever colour the item
        /// was created with.
        /// </summary>
        internal class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkMenuColors()) { }
            
            // --- Force LimeGreen text so Windows Aero can't override it ---
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.Item.ForeColor = Color.LimeGreen; 
                base.OnRenderItemText(e);
            }
        }

        /// <summary>
        /// Supplies the dark greys the professional renderer reads for the dropdown background, the
        /// image margin and the highlighted item. A transparent border means a highlighted item
        /// shows only as a lighter fill.
        /// </summary>
        private class DarkMenuColors : ProfessionalColorTable
        {
            public override Color MenuItemSelected => Color.FromArgb(60, 60, 60);
            public override Color MenuItemSelectedGradientBegin => Color.FromArgb(60, 60, 60);
            public override Color MenuItemSelectedGradientEnd => Color.FromArgb(60, 60, 60);
            public override Color MenuItemBorder => Color.Transparent;
            public override Color ToolStripDropDownBackground => Color.FromArgb(40, 40, 40);
            public override Color ImageMarginGradientBegin => Color.FromArgb(40, 40, 40);
            public override Color ImageMarginGradientMiddle => Color.FromArgb(40, 40, 40);
            public override Color ImageMarginGradientEnd => Color.FromArgb(40, 40, 40);
        }
        /// <summary>
        /// Builds the whole control tree at once, but loads no data until OnLoad runs. Layout is
        /// saved on every close, so the saved inputs always match what was on screen when the
        /// window shut.
        /// </summary>
        public MapViewerForm(DatabaseManager dbManager, string serverName) 
        { 
            this._dbManager = dbManager; 
            this._serverName = serverName; 
            InitializeUI(); 

            this.FormClosing += (s, e) => 
            { 
                SaveLayout(); 
            };
        }

        /// <summary>
        /// Builds the right sidebar of filters and status, and the centre area with tab buttons,
        /// overlapping grid and map panels, and a status bar. It then wires the handlers that keep
        /// the inputs consistent with each other and trigger reloads.
        /// </summary>
        private void InitializeUI()
        {
            this.Text = "Tactical Map Viewer - " + _serverName.ToUpper();
            this.BackColor = Color.Black; this.ForeColor = Color.White;
            this.MinimumSize = new Size(800, 600); 

            pnlMaster = new Panel { BackColor = Color.Black };
            this.Controls.Add(pnlMaster);

            Panel pnlSidebar = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Black, Padding = new Padding(15) };
            
            // Logo
            PictureBox picLogo = new PictureBox { Dock = DockStyle.Top, Height = 100, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
            // The logo is optional: a missing file or an image load failure leaves the picture box
            // empty.
            try { string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "MibeFen-logo.png"); if (File.Exists(logoPath)) picLogo.Image = Image.FromFile(logoPath); } catch { }
            this.Disposed += (s, e) => picLogo.Image?.Dispose();
            
            // --- STATE BOX ---
            Label lblState = new Label { Text = "State:", Dock = DockStyle.Top, ForeColor = Color.Gold, Padding = new Padding(0, 10, 0, 5), AutoSize = true };
            _cmbState = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _cmbState.Items.Add("--- ANY STATE ---");
            foreach (var state in _evonyStates) _cmbState.Items.Add(state.Name); 
            // Handlers are not attached yet and _isInitializing is still true, so setting the
            // index here starts no load.
            _cmbState.SelectedIndex = _lastSelectedStateIndex; 
            StyleDarkComboBox(_cmbState);

            _lblFilter = new Label { Text = "Type:", Dock = DockStyle.Top, ForeColor = Color.Gold, Padding = new Padding(0, 10, 0, 5), AutoSize = true };
            _cmbFilter = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // The order of this list is load-bearing. The RowFilter switch in LoadMapDataAsync
            // maps each index to a FieldType, indices 1 to 5 count as city searches, and indices 6
            // to 13 count as level-bearing searches in ToggleDynamicInputs and the state handler.
            _cmbFilter.Items.AddRange(new string[] { "ALL", "All Player Cities", "Enemy Cities", "Friendly Cities", "Neutral Cities", "No-Diplo Cities", "NPCs", "Flats", "Forests", "Deserts", "Hills", "Swamps", "Grasslands", "Lakes" });
            StyleDarkComboBox(_cmbFilter);

            _lblLord = new Label { Text = "Lord name:", Dock = DockStyle.Top, ForeColor = Color.Gold, Padding = new Padding(0, 15, 0, 5), AutoSize = true };
            _txtLordSearch = new TextBox { Dock = DockStyle.Top, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

            _lblAlliance = new Label { Text = "Alliance:", Dock = DockStyle.Top, ForeColor = Color.Gold, Padding = new Padding(0, 15, 0, 5), AutoSize = true };
            _txtAllianceSearch = new TextBox { Dock = DockStyle.Top, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

            _txtLordSearch.TextChanged += OnSearchTextChanged;
            _txtAllianceSearch.TextChanged += OnSearchTextChanged;

            _lblLevel = new Label { Text = "Level:", Dock = DockStyle.Top, ForeColor = Color.Gold, Padding = new Padding(0, 15, 0, 5), AutoSize = true, Visible = false };
            _cmbLevel = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Visible = false };
            _cmbLevel.Items.Add("Any Level");
            // Item index equals level number (index 3 is "Level 3"), and LoadMapDataAsync builds
            // its level filter straight from SelectedIndex on that basis.
            for (int i = 1; i <= 10; i++) _cmbLevel.Items.Add($"Level {i}");
            _cmbLevel.SelectedIndex = 0; 
            StyleDarkComboBox(_cmbLevel);

            // --- TRASH LEVELS CHECKBOX ---
            _chkCrappy = new CheckBox { Text = "Trash Levels (1-4, 6-9)", Dock = DockStyle.Top, ForeColor = Color.DarkOrange, Padding = new Padding(2, 10, 0, 0), AutoSize = true, Visible = false, Cursor = Cursors.Hand };
            // When checked, this replaces the single level choice with the set 1 to 4 and 6 to 9,
            // leaving out levels 5 and 10. Invalidate forces the owner-drawn combo to repaint in
            // its disabled colours at once.
            _chkCrappy.CheckedChanged += (s, e) => { 
                _cmbLevel.Enabled = !_chkCrappy.Checked; 
                _cmbLevel.Invalidate();
                ApplyAllFilters(); // Auto-apply
            };
            _pnlSpacer = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.Transparent };
            _btnSearch = new Button { Text = "SEARCH", Dock = DockStyle.Top, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.Gold, Font = new Font(this.Font, FontStyle.Bold) };
            _btnSearch.FlatAppearance.BorderColor = Color.Gold; _btnSearch.FlatAppearance.BorderSize = 1;
            // Manual Search Button still works
            _btnSearch.Click += (s, e) => ApplyAllFilters(); 

            // Donate Button
            PictureBox picDonate = new PictureBox { Dock = DockStyle.Bottom, Height = 45, SizeMode = PictureBoxSizeMode.CenterImage, Cursor = Cursors.Hand, Padding = new Padding(0, 0, 10, 5) };
            try { string donatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "btn_donate_LG.gif"); if (File.Exists(donatePath)) picDonate.Image = Image.FromFile(donatePath); } catch { }
            this.Disposed += (s, e) => picDonate.Image?.Dispose();
            picDonate.Click += (s, e) => { try { Process.Start(new ProcessStartInfo { FileName = "https://donate.example/donate", UseShellExecute = true }); } catch { } };
            _lblLastUpdated = new Label {
                Text = "Last Updated:\n--:--:--",
                ForeColor = Color.Gray,
                Font = new Font("Consolas", 8, FontStyle.Bold),
                AutoSize = false,
                Dock = DockStyle.Bottom,
                Height = 35,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Bringing each control to the front as it is added stacks these top-docked controls
            // downward in this array's order. ToggleDynamicInputs repeats the same idea for the
            // controls that appear and disappear.
            foreach (Control c in new Control[] { picLogo, lblState, _cmbState, _lblFilter, _cmbFilter, _lblLord, _txtLordSearch, _lblAlliance, _txtAllianceSearch, _lblLevel, _cmbLevel, _chkCrappy, _pnlSpacer, _btnSearch }) { 
                pnlSidebar.Controls.Add(c); c.BringToFront(); 
            }
            
            _lblHoverInfo = new Label {
                Text = "TARGET INFO:\n[ -- , -- ]\n\nAwaiting scan...",
                ForeColor = Color.LimeGreen,
                BackColor = Color.FromArgb(10, 10, 10),
                Font = new Font("Consolas", 10, FontStyle.Regular),
                Dock = DockStyle.Bottom,
                Height = 120,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(10),
                BorderStyle = BorderStyle.FixedSingle
            };
            // These three dock to the bottom. The BringToFront calls below settle their stacking,
            // leaving the donate image at the very bottom with the timestamp and then the hover
            // panel above it.
            pnlSidebar.Controls.Add(_lblHoverInfo);
            pnlSidebar.Controls.Add(_lblLastUpdated); 
            pnlSidebar.Controls.Add(picDonate); 
            picDonate.BringToFront(); 
            _lblLastUpdated.BringToFront();
            _lblHoverInfo.BringToFront();

            // --- CENTER WORKSPACE ---
            Panel pnlCenter = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            
            // SUPER STATUS BAR
            _panelStatus = new Panel { Dock = DockStyle.Bottom, Height = 35, BackColor = Color.Black, Padding = new Padding(10, 0, 10, 0) };
            _lblRowCount = new Label { 
                Text = "Displaying: 0 Records", 
                ForeColor = Color.LimeGreen, 
                Font = new Font("Consolas", 10, FontStyle.Bold), 
                TextAlign = ContentAlignment.MiddleCenter, 
                Dock = DockStyle.Fill, 
                Cursor = Cursors.Help // Shows the "?" cursor 
            };
            _panelStatus.Controls.Add(_lblRowCount);

            Panel pnlTabs = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.Black };
            btnTabGrid = new Button { Text = "DATA GRID", Dock = DockStyle.Left, Width = 150, FlatStyle = FlatStyle.Flat, ForeColor = Color.LimeGreen, BackColor = Color.Black, Font = new Font(this.Font, FontStyle.Bold) };
            btnTabMap = new Button { Text = "GRAPHICAL MAP", Dock = DockStyle.Left, Width = 150, FlatStyle = FlatStyle.Flat, ForeColor = Color.Gray, BackColor = Color.Black, Font = new Font(this.Font, FontStyle.Bold) };
            btnTabGrid.FlatAppearance.BorderSize = 0; btnTabMap.FlatAppearance.BorderSize = 0;
            btnTabGrid.FlatAppearance.MouseOverBackColor = Color.Black; 
            btnTabMap.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 45, 45); 
            pnlTabs.Controls.Add(btnTabMap); pnlTabs.Controls.Add(btnTabGrid);

            Panel pnlViewArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Padding = new Padding(10) };

            pnlGridContainer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            dgvMapData = new DataGridView { 
                Anchor = AnchorStyles.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, 
                AllowUserToAddRows = false, 
                ReadOnly = true, 
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, 
                BackgroundColor = Color.Black, 
                BorderStyle = BorderStyle.None, 
                GridColor = Color.FromArgb(64, 64, 64),
                EnableHeadersVisualStyles = false, 
                RowHeadersVisible = false 
            };
            dgvMapData.ColumnHeadersDefaultCellStyle.BackColor = Color.Black; 
            dgvMapData.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gold; 
            dgvMapData.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.Black;
            dgvMapData.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            dgvMapData.ColumnHeadersHeight = 35; 
            dgvMapData.DefaultCellStyle.BackColor = Color.FromArgb(20, 20, 20); 
            dgvMapData.DefaultCellStyle.ForeColor = Color.White; 
            dgvMapData.DefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 50, 50); 
            dgvMapData.DefaultCellStyle.SelectionForeColor = Color.Gold;
            dgvMapData.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(15, 15, 15);
            dgvMapData.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 50, 50);
            dgvMapData.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.Gold;
            
            // Fires after each rebind and view reset. Selection is cleared so no row starts
            // highlighted, and the count is read from the bound view, so it reflects the
            // RowFilter. Centring is queued with BeginInvoke so it runs after the grid has applied
            // column widths.
            dgvMapData.DataBindingComplete += (s, e) => { 
                dgvMapData.ClearSelection(); 
                int count = dgvMapData.RowCount; 
                _lblRowCount.Text = $"Displaying: {count:N0} Records"; 
                _lblRowCount.ForeColor = count == 0 ? Color.Red : Color.LimeGreen; 
                this.BeginInvoke(new Action(CenterGridToFitColumns)); 
            };
            
            // Swallows formatting and conversion errors for individual cells, so the grid shows
            // what it can instead of raising an exception dialog.
            dgvMapData.DataError += (s, e) => { e.ThrowException = false; e.Cancel = false; };
            // --- RIGHT-CLICK ARRAY COPIER ---
            ContextMenuStrip gridMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = Color.FromArgb(40, 40, 40) };
            ToolStripMenuItem copyArrayItem = new ToolStripMenuItem("📋 Copy [Array] of FieldIds to Clipboard") { ForeColor = Color.LimeGreen, BackColor = Color.FromArgb(40, 40, 40) };
            // Walks the table's DefaultView, so only rows passing the current filter are copied,
            // in the view's current order. Rows whose FieldId is null are skipped.
            copyArrayItem.Click += (s, e) => {
                DataTable dt = dgvMapData.DataSource as DataTable;
                if (dt == null) return;

                List<string> fieldIds = new List<string>();
                foreach (DataRowView rowView in dt.DefaultView)
                {
                    if (rowView.Row["FieldId"] != DBNull.Value) fieldIds.Add(rowView.Row["FieldId"].ToString());
                }

                if (fieldIds.Count > 0)
                {
                    // For example, ids 101 and 202 produce the text [101,202]. If no rows qualify,
                    // nothing is copied and no message appears.
                    string arrayStr = "[" + string.Join(",", fieldIds) + "]";
                    Clipboard.SetText(arrayStr);
                    MessageBox.Show($"Copied {fieldIds.Count} FieldIds to clipboard!\n\nReady for NeatScript:\ntargets = {arrayStr}\ntargets.sortByDistanceToCastle()", "Array Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            gridMenu.Items.Add(copyArrayItem);
            dgvMapData.ContextMenuStrip = gridMenu;
            // DoubleBuffered is a protected property of DataGridView, so it is set through
            // reflection. This cuts flicker when large tables repaint or scroll.
            typeof(DataGridView).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, null, dgvMapData, new object[] { true });
            
            pnlGridContainer.Controls.Add(dgvMapData);
            // Re-centres the grid whenever the surrounding panel changes size, using the current
            // visible column widths.
            pnlGridContainer.Resize += (s, e) => CenterGridToFitColumns();

            pnlMapContainer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            mapPlot = new ScottPlot.WinForms.FormsPlot { Dock = DockStyle.Fill };
            
            mapPlot.Plot.FigureBackground.Color = ScottPlot.Colors.Black;
            mapPlot.Plot.DataBackground.Color = ScottPlot.Colors.Black;
            
            mapPlot.Plot.Axes.Color(ScottPlot.Colors.LightGray);
            mapPlot.Plot.Axes.Top.IsVisible = true; 
            mapPlot.Plot.Axes.Top.FrameLineStyle.Color = ScottPlot.Colors.White;
            mapPlot.Plot.Axes.Top.FrameLineStyle.Width = 2;
            mapPlot.Plot.Axes.Bottom.IsVisible = true;
            mapPlot.Plot.Axes.Bottom.FrameLineStyle.Color = ScottPlot.Colors.White;
            mapPlot.Plot.Axes.Bottom.FrameLineStyle.Width = 2;
            // Tiles are plotted against the top X axis, so tick labels there carry the column
            // numbers, and the bottom axis keeps only its frame line.
            mapPlot.Plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.EmptyTickGenerator();

            mapPlot.Cursor = Cursors.Cross; 
            // Removes ScottPlot's built-in right-click menu so that OnMapMouseDown's own menu is
            // the only one shown.
            mapPlot.Menu?.Clear(); 
            
            _mapMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = Color.FromArgb(40, 40, 40) };
            mapPlot.MouseMove += OnMapMouseMove;
            mapPlot.MouseDown += OnMapMouseDown;
            // --- Update visibility dynamically as you scroll/zoom ---
            mapPlot.MouseWheel += (s, e) => UpdateMapVisibility();
            // Panning ends on mouse up and zooming on the wheel, and both can change the visible
            // span that UpdateMapVisibility reads.
            mapPlot.MouseUp += (s, e) => UpdateMapVisibility();
            mapPlot.DoubleClick += (s, e) => {
            // Waits briefly so the plot's own double-click handling can change the axis limits
            // first. The continuation runs on a thread-pool thread, so it marshals back with
            // Invoke before touching the plot.
            Task.Delay(50).ContinueWith(_ => this.Invoke(new Action(UpdateMapVisibility)));
            };
            
            // --- HIGH-RES PERMANENT NAV ARROWS ---
            SetupNavButton(btnNorth, DockStyle.Top);
            SetupNavButton(btnSouth, DockStyle.Bottom);
            SetupNavButton(btnWest, DockStyle.Left);
            SetupNavButton(btnEast, DockStyle.Right);
            
            // CRUCIAL: Add arrows to map container FIRST so DockStyle works around the plot!
            pnlMapContainer.Controls.Add(btnNorth);
            pnlMapContainer.Controls.Add(btnSouth);
            pnlMapContainer.Controls.Add(btnEast);
            pnlMapContainer.Controls.Add(btnWest);
            pnlMapContainer.Controls.Add(mapPlot); // Add LAST so it fills the remaining space

            pnlViewArea.Controls.Add(pnlGridContainer);
            pnlViewArea.Controls.Add(pnlMapContainer);
            
            pnlCenter.Controls.Add(pnlViewArea);
            pnlCenter.Controls.Add(_panelStatus); 
            pnlCenter.Controls.Add(pnlTabs);

            pnlMaster.Controls.Add(pnlCenter);
            pnlMaster.Controls.Add(pnlSidebar);
            // The grid tab is on top at start-up. UpdateNavButtons later detects the grid tab by
            // this panel having child index 0.
            pnlGridContainer.BringToFront(); 

            // --- EVENTS ---
            btnTabGrid.Click += (s, e) => { 
                btnTabGrid.BackColor = Color.Black; btnTabGrid.ForeColor = Color.LimeGreen; 
                btnTabMap.BackColor = Color.Black; btnTabMap.ForeColor = Color.Gray; 
                btnTabGrid.FlatAppearance.MouseOverBackColor = Color.Black; 
                btnTabMap.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 45, 45); 
                // BringToFront must run before UpdateNavButtons, which reads the z-order to decide
                // whether the arrows are hidden. The grid is re-centred after a BeginInvoke
                // because the panel's size is only final once it is shown.
                pnlGridContainer.BringToFront(); 
                UpdateNavButtons();
                _lblHoverInfo.Visible = false; // Hide it on Grid tab
                this.BeginInvoke(new Action(CenterGridToFitColumns)); 
            };
            btnTabMap.Click += (s, e) => { 
                btnTabMap.BackColor = Color.Black; btnTabMap.ForeColor = Color.LimeGreen; 
                btnTabGrid.BackColor = Color.Black; btnTabGrid.ForeColor = Color.Gray; 
                btnTabMap.FlatAppearance.MouseOverBackColor = Color.Black; 
                btnTabGrid.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 45, 45); 
                // Bringing the map panel to the front moves the grid panel off index 0, so
                // UpdateNavButtons may show the arrows again.
                pnlMapContainer.BringToFront(); 
                UpdateNavButtons();
                _lblHoverInfo.Visible = true; // Show it on Map tab
            };
            
// --- THE "SMART SEARCH" STATE LOGIC ---
            _cmbState.SelectedIndexChanged += (s, e) => {
                // Choosing ANY STATE while Type is ALL (index 0) or a terrain or NPC type (6 to
                // 13) switches Type to All Player Cities. For example, ANY STATE with Forests
                // selected becomes All Player Cities. The guard stops the filter handler from
                // loading too, so exactly one ApplyAllFilters runs.
                if (_isInitializing) return;
// If they pick "ANY STATE", automatically switch Type to "All Cities"
                if (_cmbState.SelectedIndex == 0) 
                {
                    if (_cmbFilter.SelectedIndex == 0 || _cmbFilter.SelectedIndex >= 6) 
                    {
                        _isInitializing = true;
                        _cmbFilter.SelectedIndex = 1; // Switch to "All Player Cities"
                        _isInitializing = false;
                        ToggleDynamicInputs();
                    }
                }
                ApplyAllFilters();
            };

            _cmbFilter.SelectedIndexChanged += (s, e) => { 
                if (_isInitializing) return;

                // --- GLOBAL TERRAIN BLOCKER ---
                // Prevents rendering "ALL" tiles with "Any State"
                if (_cmbFilter.SelectedIndex == 0 && _cmbState.SelectedIndex == 0) 
                {
                    // Index 0 in both combos would draw every tile of the whole 800 by 800 map.
                    // The handler reverts to index 1 under the guard, then resyncs the inputs and
                    // reloads once itself, returning before the normal path below.
                    MessageBox.Show("Rendering 'ALL' terrain tiles across the global map requires too much memory.\n\nPlease select a specific State first.", "Global View Restricted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _isInitializing = true;
                    _cmbFilter.SelectedIndex = 1; // Revert to safe "All Player Cities"
                    _isInitializing = false;
                    ToggleDynamicInputs();
                    ApplyAllFilters();
                    return;
                }

                // --- SEARCH PURITY ---
                if (_cmbFilter.SelectedIndex >= 6) { 
                    // Terrain and NPC types do not use name search, so both boxes are emptied. The
                    // guard keeps OnSearchTextChanged from undoing the type choice by forcing the
                    // city filter and ANY STATE.
                    _isInitializing = true;
                    _txtLordSearch.Text = "";
                    _txtAllianceSearch.Text = "";
                    _isInitializing = false;
                }
                
                ToggleDynamicInputs(); 
                ApplyAllFilters(); 
            };
            
            // No guard of its own is needed here, because ApplyAllFilters already returns while
            // _isInitializing is set.
            _cmbLevel.SelectedIndexChanged += (s, e) => { 
                ApplyAllFilters(); 
            };
            
            // Keeps the whole layout centred and sized to fit after every window resize. OnLoad
            // also calls it once, because no resize event may fire before the first show.
            this.Resize += CenterMasterConsole;
        }

        /// <summary>
        /// Sizes the master panel so the map area stays square. The 240 reserved pixels cover the
        /// 220-pixel sidebar plus the view area's 10-pixel padding on each side. The 90 covers the
        /// two 35-pixel bars plus 20 of padding. For example, a 1280 by 800 client gives a map of
        /// min(670, 1000) = 670, a panel of 910 by 760, placed at (185, 20).
        /// </summary>
        private void CenterMasterConsole(object sender, EventArgs e) 
        { 
            if (pnlMaster == null) return; 
            int padding = 20; 
            int maxH = this.ClientSize.Height - (padding * 2); 
            int maxW = this.ClientSize.Width - (padding * 2); 
            int sidebarWidth = 240; 
            int targetHeight = maxH - 90; 
            int targetWidth = maxW - sidebarWidth; 
            int mapSize = Math.Min(targetHeight, targetWidth); 
            if (mapSize < 200) mapSize = 200; 
            int totalWidth = mapSize + sidebarWidth; 
            int totalHeight = mapSize + 90; 
            pnlMaster.Size = new Size(totalWidth, totalHeight); 
            pnlMaster.Location = new Point((this.ClientSize.Width - totalWidth) / 2, (this.ClientSize.Height - totalHeight) / 2); 
        }

        // --- THE "SEARCH PURITY" TYPE UPDATE ---
        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            // Typing a lord or alliance name turns the view into a name search across all states.
            // The Type selector is hidden, the filter is forced to All Player Cities and the state
            // to ANY STATE. Clearing both boxes returns to the first named state. No reload starts
            // here: data loads when SEARCH is clicked or another input changes.
            if (_isInitializing) return;

            bool hasTyped = !string.IsNullOrWhiteSpace(_txtLordSearch.Text) || !string.IsNullOrWhiteSpace(_txtAllianceSearch.Text);

            _lblFilter.Visible = !hasTyped; 
            _cmbFilter.Visible = !hasTyped;

            // The guard covers both programmatic index changes, so neither the state handler nor
            // the filter handler starts a load or resets the search text.
            _isInitializing = true;
            if (hasTyped)
            {
                _cmbFilter.SelectedIndex = 1; // Force "All Player Cities" behind the scenes
                if (_cmbState.SelectedIndex != 0) _cmbState.SelectedIndex = 0; // Force "Any State" if searching by name
            }
            else
            {
                if (_cmbState.SelectedIndex == 0) _cmbState.SelectedIndex = 1; // Bring back Friesland when clearing text
            }
            _isInitializing = false;
            
            ToggleDynamicInputs();
        }

/// <summary>
/// Styles one edge arrow and docks it to the map container. Its click reads the target state index
/// that UpdateNavButtons stored in Tag. Changing the state combo then reloads the map through the
/// state handler.
/// </summary>
private void SetupNavButton(Button btn, DockStyle dock) 
        {
            btn.Dock = dock; 
            btn.FlatStyle = FlatStyle.Flat; 
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Color.FromArgb(180, 20, 20, 20); // Semi-transparent Glassy Black
            btn.ForeColor = Color.Gold; 
            btn.Font = new Font(this.Font, FontStyle.Bold); 
            btn.Cursor = Cursors.Hand;
            
            if (dock == DockStyle.Top || dock == DockStyle.Bottom) btn.Height = 30; 
            else btn.Width = 30;

            btn.Click += (s, e) => { 
                // Tag holds a state combo index. The 1 to 16 range excludes ANY STATE (index 0)
                // and anything beyond the last state.
                if (btn.Tag is int newState && newState >= 1 && newState <= 16)
                    _cmbState.SelectedIndex = newState; 
            };
        }

        /// <summary>
        /// Shows only the arrows that lead to an existing neighbouring state and labels north and
        /// south with the neighbour's name. All four are hidden on the grid tab, during a name
        /// search, and when no single state is selected.
        /// </summary>
        private void UpdateNavButtons() 
        {
            // --- THE NAV ARROW FIX ---
            // Hide map nav arrows if searching by Lord or Alliance (the pool is too big and jarring to move the map)
            string lord = _lblLord.Visible ? _txtLordSearch.Text.Trim() : "";
            string alliance = _lblAlliance.Visible ? _txtAllianceSearch.Text.Trim() : "";
            bool isGlobalSearch = !string.IsNullOrEmpty(lord) || !string.IsNullOrEmpty(alliance);

            int currentIndex = _cmbState.SelectedIndex - 1;
            // BringToFront puts a panel at child index 0, so index 0 here means the grid tab is
            // currently shown.
            bool isGridOnTop = pnlGridContainer.Parent != null && pnlGridContainer.Parent.Controls.GetChildIndex(pnlGridContainer) == 0;
            
            if (isGlobalSearch || isGridOnTop || currentIndex < 0) 
            {
                btnNorth.Visible = false;
                btnSouth.Visible = false;
                btnEast.Visible = false;
                btnWest.Visible = false;
                return;
            }
            
            // The array index is split into a grid position. For example, Thuringia is index 6
            // (combo index 7): column 2, row 1. North then leads to North March (tag 3), south to
            // Bavaria (tag 11), west to tag 6 and east to tag 8.
            int col = currentIndex % 4; 
            int row = currentIndex / 4; 
            
            btnNorth.Visible = (row > 0);
            btnSouth.Visible = (row < 3);
            btnWest.Visible = (col > 0);
            btnEast.Visible = (col < 3);
            
            if (btnNorth.Visible) {
                // North and south neighbours are 4 entries apart in the row-major array, which is
                // why this reads index −4 and the south arrow reads +4.
                btnNorth.Text = "▲ " + _evonyStates[currentIndex - 4].Name.ToUpper();
                btnNorth.Tag = _cmbState.SelectedIndex - 4;
            }
            if (btnSouth.Visible) {
                btnSouth.Text = "▼ " + _evonyStates[currentIndex + 4].Name.ToUpper();
                btnSouth.Tag = _cmbState.SelectedIndex + 4;
            }
            if (btnWest.Visible) {
                btnWest.Text = "◀"; 
                btnWest.Tag = _cmbState.SelectedIndex - 1;
            }
            if (btnEast.Visible) {
                btnEast.Text = "▶"; 
                btnEast.Tag = _cmbState.SelectedIndex + 1;
            }
        }
// --- THE INSTANT FILTER (SQLite + In-Memory DataView) ---
        // --- ASYNC LOAD METHOD ---
        private async Task LoadMapDataAsync()
        {
            // Each call re-queries the database and rebuilds everything from scratch: grid
            // columns, tile lookup, RowFilter, plotted squares and arrows. The window title shows
            // a busy marker until the end. Name search counts only while the name fields are
            // visible, matching UpdateNavButtons.
            this.Text = "Tactical Map Viewer - " + _serverName.ToUpper() + " [ ⏳ PULLING SATELLITE IMAGERY... ]";
            
            string lordSearch = _lblLord.Visible ? _txtLordSearch.Text.Trim() : "";
            string allianceSearch = _lblAlliance.Visible ? _txtAllianceSearch.Text.Trim() : "";
            bool isGlobalSearch = !string.IsNullOrEmpty(lordSearch) || !string.IsNullOrEmpty(allianceSearch);
            int realStateIdx = _cmbState.SelectedIndex - 1;

            // With no state and no name to search, the method returns after selecting the first
            // named state. That selection raises the state handler, which then loads that state
            // instead.
            if (realStateIdx < 0 && !isGlobalSearch) { _cmbState.SelectedIndex = 1; return; }

            // During a global search the first state is passed along only as a placeholder tuple.
            // RedrawMapFromFilteredData ignores it once isGlobal is true.
            var currentState = realStateIdx >= 0 ? _evonyStates[realStateIdx] : _evonyStates[0];
            string queryStateName = realStateIdx >= 0 ? currentState.Name : "Any State";

            int loadVersion = ++_loadVersion;
            DataTable mapTable = new DataTable();
            
            // --- Run the massive database query on a background thread ---
            await Task.Run(() => 
            {
                // Both queries run on a worker thread so the UI stays responsive. The await
                // resumes on the UI thread, so everything after it may touch controls directly.
                // The owned-city set is replaced on every load.
                mapTable = _dbManager.GetFilteredMapData(_serverName, queryStateName, lordSearch, allianceSearch);
                _myCityFieldIds = _dbManager.GetMyCityFieldIds(_serverName); 
            });
            // -------------------------------------------------------------------
            
            if (loadVersion != _loadVersion) return;
            _tileLookup.Clear();
            foreach (DataRow row in mapTable.Rows)
            {
                if (row["X"] != DBNull.Value && row["Y"] != DBNull.Value)
                {
                    int x = Convert.ToInt32(row["X"]);
                    int y = Convert.ToInt32(row["Y"]);
                    // Packs X into the high 32 bits and Y into the low 32 bits. The uint cast
                    // stops a sign extension from spreading into X's half. For example, (3, 5)
                    // becomes 3 × 4294967296 + 5 = 12884901893. Later rows with the same cell
                    // overwrite earlier ones.
                    long key = ((long)x << 32) | (uint)y;
                    _tileLookup[key] = row;
                }
            }

            // ---------------------------------------------------------
            // DOWNLOAD ALL DATA TO MEMORY ONCE
            // ---------------------------------------------------------
            dgvMapData.SuspendLayout(); 
            // Columns are built by hand from the table schema so they exist before binding and can
            // then be shown or hidden by name.
            dgvMapData.AutoGenerateColumns = false; // Prevent flicker from auto-creation
            dgvMapData.Columns.Clear(); // Explicit no-flicker rebuild
            foreach (DataColumn col in mapTable.Columns) 
            { 
                dgvMapData.Columns.Add(new DataGridViewTextBoxColumn { Name = col.ColumnName, HeaderText = col.ColumnName, DataPropertyName = col.ColumnName, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic }); 
            }
            dgvMapData.DataSource = mapTable; 
            
            // --- SMART TWO-WAY COLUMN SWAPPING ---
            // 1. Root out and destroy the internal coordinate columns (Moved Up)
            if (dgvMapData.Columns.Contains("FieldId")) dgvMapData.Columns["FieldId"].Visible = false;
            if (dgvMapData.Columns.Contains("FieldType")) dgvMapData.Columns["FieldType"].Visible = false;
            if (dgvMapData.Columns.Contains("X")) dgvMapData.Columns["X"].Visible = false;
            if (dgvMapData.Columns.Contains("Y")) dgvMapData.Columns["Y"].Visible = false;

            // 2. Show city columns or the level column depending on the type
            bool isCitySearch = _cmbFilter.SelectedIndex <= 5;
            
            // Indices 0 to 5 show the city columns, ALL included, while indices 6 to 13 show Level
            // instead. The coordinate, type and id columns stay in the table for filtering,
            // drawing and copying but are never displayed.
            if (dgvMapData.Columns.Contains("City Name")) dgvMapData.Columns["City Name"].Visible = isCitySearch;
            if (dgvMapData.Columns.Contains("Lord Name")) dgvMapData.Columns["Lord Name"].Visible = isCitySearch;
            if (dgvMapData.Columns.Contains("Alliance")) dgvMapData.Columns["Alliance"].Visible = isCitySearch;
            if (dgvMapData.Columns.Contains("Prestige")) dgvMapData.Columns["Prestige"].Visible = isCitySearch;
            
            if (dgvMapData.Columns.Contains("Level")) dgvMapData.Columns["Level"].Visible = !isCitySearch;

            // This only math the remaining visible columns, not the hidden ones!
            dgvMapData.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            
            dgvMapData.ResumeLayout();
            _lblLastUpdated.Text = $"Last Updated:\n{DateTime.Now:HH:mm:ss}";
            _lblLastUpdated.ForeColor = Color.LimeGreen;
            // --- LIGHTNING FAST IN-MEMORY FILTERING ---
            string filter = "";
            // RowFilter uses DataColumn expression syntax on the table's FieldType values. The
            // player-city set is 7, 8, 9 and 11, matching the city test in the hover handler.
            switch (_cmbFilter.SelectedIndex) 
            { 
                case 0: filter = ""; break; // ALL 
                case 1: filter = "FieldType IN (7, 8, 9, 11)"; break; // ALL PLAYER CITIES 
                case 2: filter = "FieldType = 7"; break; // ENEMY CITIES 
                case 3: filter = "FieldType = 8"; break; // FRIENDLY CITIES 
                case 4: filter = "FieldType = 9"; break; // NEUTRAL CITIES 
                case 5: filter = "FieldType = 11"; break; // NO-DIPLO CITIES 
                case 6: filter = "FieldType = 12"; break; // NPCs 
                case 7: filter = "FieldType = 10"; break; // FLATS 
                case 8: filter = "FieldType = 1"; break; // FORESTS 
                case 9: filter = "FieldType = 2"; break; // DESERTS 
                case 10: filter = "FieldType = 3"; break; // HILLS 
                case 11: filter = "FieldType = 4"; break; // SWAMPS 
                case 12: filter = "FieldType = 5"; break; // GRASS 
                case 13: filter = "FieldType = 6"; break; // LAKES 
            }
            
            // Level terms are added only when the level combo is visible, which
            // ToggleDynamicInputs allows only for types 6 to 13, so a base filter always comes
            // before " AND". For example, NPCs at Level 5 gives "FieldType = 12 AND [Level] = 5".
            if (_cmbLevel.Visible) 
            { 
                if (_chkCrappy.Checked) 
                {
                    filter += " AND [Level] IN (1, 2, 3, 4, 6, 7, 8, 9)"; 
                }
                else if (_cmbLevel.SelectedIndex > 0) 
                {
                    filter += $" AND [Level] = {_cmbLevel.SelectedIndex}"; 
                }
            }
            // Setting the filter resets the grid's bound view, and the same view is passed to the
            // redraw, so the table and the map always show the same rows.
            mapTable.DefaultView.RowFilter = filter;
            // A name search or no selected state draws the full 800 by 800 map; otherwise the view
            // is clamped to the chosen state's block.
            RedrawMapFromFilteredData(mapTable.DefaultView, currentState, isGlobalSearch || realStateIdx < 0);
            UpdateNavButtons(); 
            this.BeginInvoke(new Action(CenterGridToFitColumns));
            this.Text = "Tactical Map Viewer - " + _serverName.ToUpper();
        }

        /// <summary>
        /// Single entry point for input changes. It does nothing while _isInitializing is set, and
        /// otherwise starts a load without awaiting it.
        /// </summary>
        private void ApplyAllFilters() 
        { 
            if (_isInitializing) return; 
            LoadMapDataAsync().ContinueWith(t => {
                this.Text = "Tactical Map Viewer - " + _serverName.ToUpper();
                MessageBox.Show(t.Exception.GetBaseException().Message, "Map Load Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // --- SPENDING ALL VISUAL ASSETS ON THE DISPLAYED RECORDS ---
        private void RedrawMapFromFilteredData(DataView view, (string Name, int MinX, int MaxX, int MinY, int MaxY) state, bool isGlobal)
        {
            // Clears all plottables and both visibility lists, so rectangles from the previous
            // load can't be toggled later. Then it draws one square per row of the filtered view
            // and resets the axis rules for the new extent.
            mapPlot.Plot.Clear();
            _npcRects.Clear(); 
            _valRects.Clear();

            foreach (DataRowView rowView in view)
            {
                DataRow row = rowView.Row;
                if (row["X"] != DBNull.Value && row["Y"] != DBNull.Value && row["FieldType"] != DBNull.Value)
                {
                    // --- GRID TO CARTESIAN COORDINATE MATH ---
                    // Grid X is already Cartesian X
                    double xPos = Convert.ToDouble(row["X"]);
                    
                    // Grid Y is inverted (0 at top, 799 at bottom). We flip it to negative.
                    // Then we draw the rectangle exactly 1 unit tall going DOWN into the negatives.
                    // Example: Grid Y = 415 -> Negative space -415 to -416.
                    double yPos = -Convert.ToDouble(row["Y"]);

                    // Rows missing X, Y or FieldType are skipped above. A null Level counts as 0,
                    // which falls to the "other" colour for NPCs and flats.
                    int fieldType = Convert.ToInt32(row["FieldType"]);
                    int level = row["Level"] != DBNull.Value ? Convert.ToInt32(row["Level"]) : 0;
                    int fieldId = Convert.ToInt32(row["FieldId"]);
                    
                    // Since ScottPlot uses Cartesian math internally, Y MUST be negative to appear as down.
                    double left = xPos;
                    double right = xPos + 1; 
                    double top = yPos;
                    double bottom = yPos - 1; 

                    // Each square is bound to the top X axis, so the mouse handlers must convert
                    // pixels using the top and left axes to land in the same cell.
                    var rect = mapPlot.Plot.Add.Rectangle(left, right, bottom, top);
                    rect.Axes.XAxis = mapPlot.Plot.Axes.Top;
                    rect.LineStyle.Width = 0; 

                    // --- THE MY CITIES BINARY FILTER ---
                    if (_myCityFieldIds.Contains(fieldId))
                    {
                        // Owned cities take priority over every type colour, so one of the user's
                        // own cities draws in the my-city colour even if its FieldType is 7.
                        rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorMyCity);
                    }
                    else if (fieldType == 7) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorEnemy);
                    else if (fieldType == 8) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorFriendly);
                    else if (fieldType == 9) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorNeutral);
                    else if (fieldType == 12) {
                        if (level == 10) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorNPC10);
                        else if (level == 5) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorNPC5);
                        else rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorNPCOther);
                        // NPC squares go in the NPC list only. Both lists get hidden at wide zoom,
                        // but UpdateMapVisibility first checks this list.
                        _npcRects.Add(rect); 
                    }
                    else if (fieldType == 10) {
                        if (level == 10) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorFlat10);
                        else if (level == 5) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorFlat5);
                        else rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorFlatOther);
                        _valRects.Add(rect); 
                    }
                    else if (fieldType == 11) rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorUnaligned);
                    else {
                        rect.FillStyle.Color = ScottPlot.Color.FromHex(_mapSettings.ColorDefault);
                        // Terrain types 1 to 6 share the default colour and are hidden when zoomed
                        // out. Any other unrecognised type also gets the default colour but always
                        // stays visible.
                        if (fieldType >= 1 && fieldType <= 6) _valRects.Add(rect);
                    }
                }
            }

            // --- DYNAMIC CARTESIAN BOUNDARY MATH ---
            mapPlot.Plot.Axes.Rules.Clear();
            
            if (isGlobal)
            {
                // Global is a 0 to 800 square in Grid Space.
                // In Cartesian space, that is X: 0 to 800, Y: -800 to 0.
                mapPlot.Plot.Axes.SetLimits(0, 800, -800, 0, mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left);
                // MaximumBoundary stops panning and zooming from leaving the 800 by 800 world,
                // mapped as X 0 to 800 and Y −800 to 0.
                mapPlot.Plot.Axes.Rules.Add(new ScottPlot.AxisRules.MaximumBoundary(mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left, 
                    new ScottPlot.AxisLimits(0, 800, -800, 0)));
            }
            else
            {
                // State Box. E.g., Friesland is MinX: 0, MaxX: 199, MinY: 0, MaxY: 199.
                // Cartesian North limit is -MinY (0). Cartesian South limit is -(MaxY + 1) (-200).
                double maxClampX = state.MaxX + 1;
                // For example, Franconia (X 200 to 399, Y 200 to 399) becomes X 200 to 400 and Y
                // −400 to −200. The +1 includes the last row and column, whose squares extend one
                // unit past their start.
                double minClampY = -(state.MaxY + 1);
                double maxClampY = -state.MinY;

                mapPlot.Plot.Axes.SetLimits(state.MinX, maxClampX, minClampY, maxClampY, mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left);
                mapPlot.Plot.Axes.Rules.Add(new ScottPlot.AxisRules.MaximumBoundary(mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left, 
                    new ScottPlot.AxisLimits(state.MinX, maxClampX, minClampY, maxClampY)));
            }

            // Keeps one data unit the same pixel size on both axes, so tiles stay square as the
            // window or zoom changes.
            mapPlot.Plot.Axes.Rules.Add(new ScottPlot.AxisRules.SquareZoomOut(mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left));

            // --- CARTESIAN TO GRID LABELS ---
            // We want the axes to show positive integers even though the math is negative.
            var leftTicks = new ScottPlot.TickGenerators.NumericAutomatic();
            leftTicks.IntegerTicksOnly = true;
            // This formatter intercepts the Left Y-Axis ticks and hides the minus sign
            leftTicks.LabelFormatter = yVal => Math.Abs(yVal).ToString("0"); 
            // Y values are negative because of the flip, so labels drop the sign. A tick at −415
            // reads 415, matching the grid row.
            mapPlot.Plot.Axes.Left.TickGenerator = leftTicks;

            var topTicks = new ScottPlot.TickGenerators.NumericAutomatic();
            topTicks.IntegerTicksOnly = true;
            topTicks.LabelFormatter = xVal => Math.Abs(xVal).ToString("0"); // Safety fallback
            mapPlot.Plot.Axes.Top.TickGenerator = topTicks;
            
            UpdateMapVisibility();
            mapPlot.Refresh();
        }

        /// <summary>
        /// Shows NPC and terrain squares only when the visible top-axis span is 250 units or less.
        /// A single state (200 wide) shows them, and the whole map (800 wide) hides them. Player
        /// cities are unaffected. The first element of each list stands in for the whole list, so a
        /// refresh happens only when the state actually changes.
        /// </summary>
        private void UpdateMapVisibility() 
        { 
            bool show = Math.Abs(mapPlot.Plot.Axes.Top.Max - mapPlot.Plot.Axes.Top.Min) <= 250; 
            
            // --- O(1) Check ---
            // If the first NPC rect's visibility already equals what we want, 
            // ScottPlot changed the View, but our map is already in the correct visual state! Abort instantly.
            if (_npcRects.Count > 0 && _npcRects[0].IsVisible != show)
            {
                // Both lists flip together here, and the method returns early; the check below
                // handles the case where no NPC squares exist.
                foreach (var r in _npcRects) r.IsVisible = show; 
                foreach (var r in _valRects) r.IsVisible = show; 
                mapPlot.Refresh();
                return;
            }
            
            if (_valRects.Count > 0 && _valRects[0].IsVisible != show)
            {
                foreach (var r in _valRects) r.IsVisible = show; 
                mapPlot.Refresh();
            }
            // NO UNCONDITIONAL REFRESH. Exit silently.
        }

        /// <summary>
        /// Decides which sidebar inputs are visible from the search text and the selected type. Any
        /// text shows both name fields and hides the level controls. Otherwise indices 1 to 5 show
        /// the name fields and 6 to 13 show the level controls. The ALL entry (index 0) shows
        /// neither.
        /// </summary>
        private void ToggleDynamicInputs() 
        { 
            if (!string.IsNullOrWhiteSpace(_txtLordSearch.Text) || !string.IsNullOrWhiteSpace(_txtAllianceSearch.Text)) 
            { 
                _lblLord.Visible = true; _txtLordSearch.Visible = true; 
                _lblAlliance.Visible = true; _txtAllianceSearch.Visible = true; 
                
                _lblLevel.Visible = false; _cmbLevel.Visible = false; _chkCrappy.Visible = false; 
            } 
            else 
            { 
                // Visibility of the name fields matters beyond the UI, because LoadMapDataAsync
                // and UpdateNavButtons ignore name text whenever the lord label is hidden.
                bool isCitySearch = _cmbFilter.SelectedIndex >= 1 && _cmbFilter.SelectedIndex <= 5; 
                _lblLord.Visible = isCitySearch; _txtLordSearch.Visible = isCitySearch; 
                _lblAlliance.Visible = isCitySearch; _txtAllianceSearch.Visible = isCitySearch;
                
                bool isLevelSearch = _cmbFilter.SelectedIndex >= 6 && _cmbFilter.SelectedIndex <= 13; 
                _lblLevel.Visible = isLevelSearch; _cmbLevel.Visible = isLevelSearch; _chkCrappy.Visible = isLevelSearch; 
            }

            // Forces WinForms to stack them exactly in this order visually
            _lblLord.BringToFront(); _txtLordSearch.BringToFront(); 
            // Re-applying BringToFront in this order restores the top-to-bottom stacking of the
            // toggled controls below the type selector, with the spacer and SEARCH last.
            _lblAlliance.BringToFront(); _txtAllianceSearch.BringToFront(); 
            _lblLevel.BringToFront(); _cmbLevel.BringToFront(); _chkCrappy.BringToFront(); 
            _pnlSpacer.BringToFront(); _btnSearch.BringToFront(); 
        }

        /// <summary>
        /// Sizes the grid to the total width of its visible columns and centres it horizontally
        /// inside its panel at full height. It returns early while no columns exist yet.
        /// </summary>
        private void CenterGridToFitColumns() 
        { 
            if (dgvMapData == null || pnlGridContainer == null || dgvMapData.Columns.Count == 0) return; 
            
            int totalWidth = 0; 
            foreach (DataGridViewColumn col in dgvMapData.Columns) 
            { 
                if (col.Visible) totalWidth += col.Width; 
            } 
            
            // Add space for the vertical scrollbar so it never squeezes your columns
            int desiredWidth = totalWidth + SystemInformation.VerticalScrollBarWidth + 3; 
            // For example, visible columns totalling 400 with a 17-pixel scrollbar give 420. In a
            // 900-wide panel that sits at Left = 240. In a 300-wide panel it is capped to 300 at
            // Left = 0.
            desiredWidth = Math.Min(desiredWidth, pnlGridContainer.Width); // Cap to window width! 
            
            dgvMapData.Width = desiredWidth; 
            dgvMapData.Height = pnlGridContainer.Height; 
            dgvMapData.Top = 0; 
            dgvMapData.Left = (pnlGridContainer.Width - desiredWidth) / 2; 
        }

        // --- LIVE HOVER INFO (O(1) INSTANT LOOKUP VIA DICTIONARY) ---
        private void OnMapMouseMove(object sender, MouseEventArgs e) 
        {
            // Converts the cursor position to plot coordinates on the same top and left axes the
            // squares use. It then floors back to a grid cell and describes that cell's tile in
            // the sidebar label.
            var pixel = new ScottPlot.Pixel(e.X, e.Y); 
            var coords = mapPlot.Plot.GetCoordinates(pixel, mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left);
            
            int gridX = (int)Math.Floor(coords.X); 
            // Cell y covers the Y range −y−1 to −y, so negating and flooring recovers it. For
            // example, plot point (415.7, −203.2) gives cell (415, 203).
            int gridY = (int)Math.Floor(-coords.Y); // Flip back into Grid Space for the lookup
            
            // Leaving the map resets the remembered cell, so returning to the cell the mouse left
            // still refreshes the label.
            if (gridX < 0 || gridX > 799 || gridY < 0 || gridY > 799) 
            {
                _lblHoverInfo.ForeColor = Color.DarkRed;
                _lblHoverInfo.Text = "[ OUT OF BOUNDS ]";
                _lastHoveredGrid = new Point(-1, -1);
                return;
            }

            // --- STOP SPAMMING THE UI ---
            // If your mouse is still hovering over the exact same 1x1 grid square, abort instantly!
            if (_lastHoveredGrid.X == gridX && _lastHoveredGrid.Y == gridY) return;
            _lastHoveredGrid = new Point(gridX, gridY);

            string infoString = "";
            long key = ((long)gridX << 32) | (uint)gridY;
            
            // Looks up the unfiltered lookup built by the last load, so tiles hidden by the
            // current filter still report their details. Cells absent from the query show as
            // unscanned.
            if (_tileLookup.TryGetValue(key, out DataRow row))
            {
                int type = Convert.ToInt32(row["FieldType"]);
                int level = row["Level"] != DBNull.Value ? Convert.ToInt32(row["Level"]) : 0;
                int fieldId = Convert.ToInt32(row["FieldId"]);
                string typeName = GetTypeName(type);
                
                // --- !!! TECHNOLOGIC PRIORITY HERE TOO !!! ---
                if (_myCityFieldIds.Contains(fieldId))
                {
                    _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorMyCity);
                }
                else if (type == 7) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorEnemy);
                else if (type == 8) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorFriendly);
                else if (type == 9) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorNeutral);
                else if (type == 11) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorUnaligned);
                else if (type == 12) {
                    if (level == 10) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorNPC10);
                    else if (level == 5) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorNPC5);
                    else _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorNPCOther);
                }
                else if (type == 10) {
                    if (level == 10) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorFlat10);
                    else if (level == 5) _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorFlat5);
                    else _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorFlatOther);
                }
                else _lblHoverInfo.ForeColor = ColorTranslator.FromHtml(_mapSettings.ColorDefault);
                
                if (type == 7 || type == 8 || type == 9 || type == 11) 
                {
                    // Only the four player-city types show name, lord, alliance and prestige;
                    // other types show their type name and level. Prestige goes through
                    // FormatLargeNumber, so 1234567 displays as 1.23m.
                    string cityName = row["City Name"] != DBNull.Value ? row["City Name"].ToString() : "Unknown";
                    string lord = row["Lord Name"] != DBNull.Value ? row["Lord Name"].ToString() : "Unknown";
                    string alliance = row["Alliance"] != DBNull.Value ? row["Alliance"].ToString() : "--";
                    long prestige = row["Prestige"] != DBNull.Value ? Convert.ToInt64(row["Prestige"]) : 0;
                    string formattedPrestige = FormatLargeNumber(prestige);
                    infoString = $"{cityName}  ({gridX},{gridY})\n{lord} [{alliance}]\nPrestige: {formattedPrestige}";
                }
                else
                {
                    infoString = typeName ?? "";
                    if (level > 0) infoString += $" (Lvl {level})";
                    infoString += $"  ({gridX},{gridY})";
                }
            }
            else
            {
                // No row for this cell in the last query result, so only the coordinates can be
                // shown.
                _lblHoverInfo.ForeColor = Color.Gray;
                infoString = $"Unscanned  ({gridX},{gridY})";
            }
            _lblHoverInfo.Text = infoString;
        }

        private void OnMapMouseClick(object sender, MouseEventArgs e) 
        {
            if (e.Button != MouseButtons.Right) return;
            
            var pixel = new ScottPlot.Pixel(e.X, e.Y);
            var coords = mapPlot.Plot.GetCoordinates(pixel, mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left);
            int gridX = (int)Math.Floor(coords.X);
            int gridY = (int)Math.Floor(-coords.Y); // Flip
            
            if (gridX < 0 || gridX > 799 || gridY < 0 || gridY > 799) return;

            _mapMenu.Items.Clear();

            ToolStripMenuItem titleItem = new ToolStripMenuItem($"TARGET: [{gridX}, {gridY}]") 
            { ForeColor = Color.Gold, Enabled = false };
            _mapMenu.Items.Add(titleItem);
            _mapMenu.Items.Add(new ToolStripSeparator());

            long key = ((long)gridX << 32) | (uint)gridY;
            if (_tileLookup.TryGetValue(key, out DataRow row))
            {
                int type = Convert.ToInt32(row["FieldType"]);
                int fieldId = Convert.ToInt32(row["FieldId"]);
                string lord = row["Lord Name"]?.ToString();

                ToolStripMenuItem scoutItem = new ToolStripMenuItem("📡 View Last Scout Report") { ForeColor = Color.White };
                scoutItem.Click += (s, ev) => MessageBox.Show($"Open scout report for {gridX},{gridY}\n(Feature Coming Soon!)", "Intel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _mapMenu.Items.Add(scoutItem);

                if (_myCityFieldIds.Contains(fieldId)) 
                {
                    ToolStripMenuItem openConsoleItem = new ToolStripMenuItem("⚙️ Open City Command") { ForeColor = Color.LimeGreen };
                    openConsoleItem.Click += (s, ev) => {
                        CityCommandForm cityForm = new CityCommandForm(_dbManager, _serverName, fieldId);
                        cityForm.ShowDialog(this);
                    };
                    _mapMenu.Items.Add(openConsoleItem);
                }
            }
            else
            {
                ToolStripMenuItem emptyItem = new ToolStripMenuItem("Unscanned Territory") { ForeColor = Color.Gray, Enabled = false };
                _mapMenu.Items.Add(emptyItem);
            }

            _mapMenu.Show(mapPlot, e.Location);
        }

        // --- THE INTERACTIVE CONTROLLER: RIGHT-CLICK CONTEXT MENU ---
        private void OnMapMouseDown(object sender, MouseEventArgs e) 
        {
            // Builds the right-click menu anew for each click, titled with the clicked cell. An
            // out-of-bounds click shows nothing.
            if (e.Button != MouseButtons.Right) return;
            
            var pixel = new ScottPlot.Pixel(e.X, e.Y);
            var coords = mapPlot.Plot.GetCoordinates(pixel, mapPlot.Plot.Axes.Top, mapPlot.Plot.Axes.Left);
            int gridX = (int)Math.Floor(coords.X);
            int gridY = (int)Math.Floor(-coords.Y); // Flip
            
            if (gridX < 0 || gridX > 799 || gridY < 0 || gridY > 799) return;

            _mapMenu.Items.Clear();

            ToolStripMenuItem titleItem = new ToolStripMenuItem($"TARGET: [{gridX}, {gridY}]") 
            { ForeColor = Color.Gold, Enabled = false };
            _mapMenu.Items.Add(titleItem);
            _mapMenu.Items.Add(new ToolStripSeparator());

            // Uses the same packed key as the loader. A hit adds the tile's actions, and a miss
            // adds a disabled note instead.
            long key = ((long)gridX << 32) | (uint)gridY;
            if (_tileLookup.TryGetValue(key, out DataRow row))
            {
                int type = Convert.ToInt32(row["FieldType"]);
                int fieldId = Convert.ToInt32(row["FieldId"]);
                string lord = row["Lord Name"]?.ToString();

                ToolStripMenuItem scoutItem = new ToolStripMenuItem("📡 View Last Scout Report") { ForeColor = Color.White };
                scoutItem.Click += (s, ev) => MessageBox.Show($"Open scout report for {gridX},{gridY}\n(Feature Coming Soon!)", "Intel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _mapMenu.Items.Add(scoutItem);

                // Opening the city command window is offered only for cells whose FieldId is in
                // the owned-city set loaded with the map.
                if (_myCityFieldIds.Contains(fieldId)) 
                {
                    ToolStripMenuItem openConsoleItem = new ToolStripMenuItem("⚙️ Open City Command") { ForeColor = Color.LimeGreen };
                    openConsoleItem.Click += (s, ev) => {
                        CityCommandForm cityForm = new CityCommandForm(_dbManager, _serverName, fieldId);
                        // Each click creates a new modeless window owned by this form, so several
                        // can be open at once and the map stays usable.
                        cityForm.Show(this); // <-- .Show() ALLOWS THE SAME POPUP TO BE OPENED MULTIPLE TIMES SIMULTANEOUSLY!
                    };
                    _mapMenu.Items.Add(openConsoleItem);
                }
            }
            else
            {
                ToolStripMenuItem emptyItem = new ToolStripMenuItem("Unscanned Territory") { ForeColor = Color.Gray, Enabled = false };
                _mapMenu.Items.Add(emptyItem);
            }

            _mapMenu.Show(mapPlot, e.Location);
        }
        
        /// <summary>
        /// Turns a FieldType code into a display name. Codes 7, 8, 9 and 11 never reach it from the
        /// hover handler, which builds its own text for cities. Any unlisted code returns
        /// "Unknown".
        /// </summary>
        private string GetTypeName(int type)
        {
            switch (type) 
            {
                case 1: return "Forest"; 
                case 2: return "Desert"; 
                case 3: return "Hill"; 
                case 4: return "Swamp"; 
                case 5: return "Grassland"; 
                case 6: return "Lake";
                case 10: return "Flat"; 
                case 11: return "City"; 
                case 12: return "NPC"; 
                case 7: return "Enemy City"; 
                case 8: return "Friendly City"; 
                case 9: return "Neutral City"; 
                case -1: return "Unscanned"; 
                default: return "Unknown";
            }
        }
        
// --- LAYOUT & COLOR PERSISTENCE ENGINE ---
        private MapViewerSettings LoadSavedLayout()
        {
            // Layouts are stored per server under a lower-cased key, so each server keeps its own
            // inputs and colours. Missing, null or unparsable data falls back to a fresh
            // MapViewerSettings with its defaults.
            var settings = SettingsManager.Load(_dbManager);
            string layoutKey = "mapviewer_" + _serverName.ToLower();
if (settings.FormLayouts != null && settings.FormLayouts.TryGetValue(layoutKey, out var layout))
{
    try { 
        // The full settings object is stored as JSON in CustomData, and SaveLayout writes it to
        // the same key.
        return System.Text.Json.JsonSerializer.Deserialize<MapViewerSettings>(layout.CustomData) ?? new MapViewerSettings(); 
    } catch { 
        return new MapViewerSettings(); 
    }
}
            return new MapViewerSettings();
        }

        /// <summary>
        /// Restores the saved layout and inputs, then starts the first load. This must run after
        /// construction, because the controls it restores exist only once InitializeUI has run.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Holds the guard on while inputs are restored, so the combo and text handlers don't
            // each trigger a load. One explicit load follows at the end.
            _isInitializing = true;
            LoadBackgroundImage(); 
            
            // 1. LOAD SAVED SETTINGS
            _mapSettings = LoadSavedLayout();
            var s = _mapSettings;

            // 2. RESTORE OS WINDOW STATE
            if (s.WindowState == -1) { this.WindowState = FormWindowState.Maximized; } 
            else {
                // A WindowState of −1 means maximize. Other values are cast to FormWindowState,
                // and saved bounds are applied only for the Normal state.
                this.WindowState = (FormWindowState)s.WindowState;
                if (this.WindowState == FormWindowState.Normal) {
                    this.StartPosition = FormStartPosition.Manual;
                    this.Location = new Point(s.X, s.Y);
                    this.Size = new Size(s.Width, s.Height);
                }
            }

            // 3. RESTORE USER INPUTS (The stuff you loved saving!)
            if (s.StateIndex >= 0 && s.StateIndex < _cmbState.Items.Count) _cmbState.SelectedIndex = s.StateIndex;
            // Each saved index is used only if it is within the combo's current item count.
            // Otherwise the selection set in InitializeUI stays.
            if (s.FilterIndex >= 0 && s.FilterIndex < _cmbFilter.Items.Count) _cmbFilter.SelectedIndex = s.FilterIndex;
            if (s.LevelIndex >= 0 && s.LevelIndex < _cmbLevel.Items.Count) _cmbLevel.SelectedIndex = s.LevelIndex;
            
            _chkCrappy.Checked = s.IsCrappy;
            _txtLordSearch.Text = s.LordSearch;
            _txtAllianceSearch.Text = s.AllianceSearch;

            ToggleDynamicInputs(); // Sync the UI visibility!
            _isInitializing = false;
            
            CenterMasterConsole(this, EventArgs.Empty);
            // _isInitializing is already false, so ApplyAllFilters loads now and later input
            // changes reload normally.
            ApplyAllFilters();
        }

        /// <summary>
        /// Copies the current inputs and window bounds into the settings object and writes them
        /// under this server's key. The shared settings are reloaded first so that layouts stored
        /// for other keys are kept.
        /// </summary>
        private void SaveLayout()
        {
            // Nothing is saved while minimized, so a window closed from the taskbar keeps its
            // previous bounds and inputs.
            if (this.WindowState == FormWindowState.Minimized) return;

            _mapSettings.StateIndex = _cmbState.SelectedIndex;
            _mapSettings.FilterIndex = _cmbFilter.SelectedIndex;
            _mapSettings.LevelIndex = _cmbLevel.SelectedIndex;
            _mapSettings.IsCrappy = _chkCrappy.Checked;
            _mapSettings.LordSearch = _txtLordSearch.Text;
            _mapSettings.AllianceSearch = _txtAllianceSearch.Text;
            _mapSettings.WindowState = (int)this.WindowState;
            _mapSettings.X = this.Location.X; 
            _mapSettings.Y = this.Location.Y; 
            _mapSettings.Width = this.Width; 
            _mapSettings.Height = this.Height;

            // FormLayouts may be null in older or fresh settings, so it is created before the
            // entry is written.
            var settings = SettingsManager.Load(_dbManager);
            if (settings.FormLayouts == null)
                settings.FormLayouts = new Dictionary<string, WindowLayout>();
            string layoutKey = "mapviewer_" + _serverName.ToLower();
            
            settings.FormLayouts[layoutKey] = new WindowLayout
            {
                X = _mapSettings.X,
                Y = _mapSettings.Y,
                Width = _mapSettings.Width,
                Height = _mapSettings.Height,
                State = _mapSettings.WindowState,
                CustomData = System.Text.Json.JsonSerializer.Serialize(_mapSettings)
            };
            SettingsManager.Save(settings);
        }

        /// <summary>
        /// Switches the combo to owner drawing so the dropdown list and the selected text use dark
        /// colours. The selected item is drawn gold, and every item is dimmed while the combo is
        /// disabled.
        /// </summary>
        private void StyleDarkComboBox(ComboBox cmb)
        {
            cmb.DrawMode = DrawMode.OwnerDrawFixed;
            cmb.DrawItem += (s, e) => { 
                if (e.Index < 0) return; 
                Graphics g = e.Graphics; 
                
                bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                
                // TRUE TERMINAL GRAY IF DISABLED ELSE DARK TERMINAL GRAY! :)
                Brush bg;
                Color text;
                
                // The disabled look is how the level combo signals that the trash-levels checkbox
                // overrides it. The checkbox handler invalidates the combo so the change appears
                // immediately.
                if (!cmb.Enabled) {
                    bg = new SolidBrush(Color.FromArgb(25, 25, 25)); // Nearly invisible against the 40,40,40 control
                    text = Color.DimGray;                            // 100% DARK CYBERPUNK GRAY
                } else {
                    bg = isSelected ? new SolidBrush(Color.FromArgb(50, 50, 50)) : new SolidBrush(Color.FromArgb(40, 40, 40));
                    text = isSelected ? Color.Gold : Color.White;
                }
                
                g.FillRectangle(bg, e.Bounds); 
                bg.Dispose();
                TextRenderer.DrawText(g, cmb.Items[e.Index].ToString(), cmb.Font, e.Bounds, text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter); 
            };
        }

        /// <summary>
        /// Optional form background: a missing file or a load failure leaves the plain black
        /// background.
        /// </summary>
        private void LoadBackgroundImage() { try { string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "medieval-wallpaper.jpg"); if (File.Exists(path)) { this.BackgroundImage = Image.FromFile(path); this.BackgroundImageLayout = ImageLayout.Stretch; } } catch { } }
        
        /// <summary>
        /// Scales a count into t, b, m or k with at most two decimals. For example, 1500 gives 1.5k
        /// and 2000000 gives 2m. Values under 1000, including negatives, are returned unchanged.
        /// </summary>
        private string FormatLargeNumber(long num) 
        { 
            if (num >= 1000000000000L) return (num / 1000000000000.0).ToString("0.##") + "t"; 
            if (num >= 1000000000L) return (num / 1000000000.0).ToString("0.##") + "b"; 
            if (num >= 1000000L) return (num / 1000000.0).ToString("0.##") + "m"; 
            if (num >= 1000L) return (num / 1000.0).ToString("0.##") + "k"; 
            return num.ToString(); 
        }
    }
}
