/*
 * Builds a dark market window that charts one resource's data from a database manager in one of
 * three modes: candlesticks of sell-side price history, cumulative depth curves of the latest
 * order book, or bars of net buy pressure over time. Every redraw runs through RefreshChartData,
 * which the two drop-downs, the chart-type radio buttons, a one-minute timer and a click on the
 * status label all call. RefreshChartData updates the freshness label, clears the plot and hands
 * off to one drawing method. Each drawing method first fills the sidebar through
 * UpdateMarketStats, then adds plottables, recreates the crosshair and tooltip, autoscales and
 * restyles the axes. Mouse handlers move the crosshair and tooltip over whatever plot was drawn
 * last. OnLoad restores window geometry and the last selections from shared settings before the
 * first draw, and closing the form saves them back under a per-server key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace MibeFen.UI
{
    /// <summary>
    /// Holds the controls and one database manager for a single server; all drawing and stat
    /// updates run on the UI thread, because every trigger is a control event or a Windows Forms
    /// timer tick.
    /// </summary>
    public class MarketChartForm : Form
    {
        /// <summary>
        /// Created in InitializeUI and Reset on every refresh, so any plottable kept in a field
        /// belongs only to the chart drawn most recently.
        /// </summary>
        private ScottPlot.WinForms.FormsPlot _formsPlot;
        private Label _lblStatsHeader = new Label();
        /// <summary>
        /// The three radio buttons share one parent panel, so Windows Forms keeps at most one
        /// checked; that one picks the drawing method in RefreshChartData, the tooltip text in
        /// FormsPlot_MouseMove and the chart type saved in SaveLayout.
        /// </summary>
        private RadioButton _rbPriceHistory = new RadioButton();
        private RadioButton _rbMarketDepth = new RadioButton();
        private RadioButton _rbWhalePressure = new RadioButton();
        private DarkComboBox _cmbResource;
        private DarkComboBox _cmbTimeframe;
        /// <summary>
        /// Source of every query in the form; each call passes _serverName, and the form never
        /// closes or disposes the manager.
        /// </summary>
        private MibeFen.Services.DatabaseManager _dbManager;
        private string _serverName;
        /// <summary>
        /// Both overlays are recreated by SetupCrosshairAndTooltip on each successful draw and stay
        /// null until the first one, which the mouse handlers check before use.
        /// </summary>
        private ScottPlot.Plottables.Crosshair _crosshair;
        private ScottPlot.Plottables.Text _tooltip;
        /// <summary>
        /// Set on the plot at the first mouse move so that only the crosshair marks the pointer
        /// position.
        /// </summary>
        private Cursor _blankCursor;
        /// <summary>
        /// Combo box that draws a one-pixel white frame around its client area, both in OnPaint and
        /// after the base handler has processed message 0x000F in WndProc, so the frame comes back
        /// even when the native control repaints without raising OnPaint. For WM_CTLCOLORLISTBOX
        /// the message's LParam is the drop-down list's window handle; the border is posted with
        /// BeginInvoke so it is drawn after the list has painted itself, and every GetWindowDC is
        /// paired with ReleaseDC so the device context is always returned.
        /// </summary>
        public class DarkComboBox : ComboBox { private const int WM_CTLCOLORLISTBOX = 0x0134; [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr hWnd); [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC); protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (Pen p = new Pen(Color.White, 1)) { Rectangle r = this.ClientRectangle; r.Width -= 1; r.Height -= 1; e.Graphics.DrawRectangle(p, r); } } protected override void WndProc(ref Message m) { base.WndProc(ref m); if (m.Msg == 0x000F) { using (Graphics g = this.CreateGraphics()) { using (Pen p = new Pen(Color.White, 1)) { Rectangle r = this.ClientRectangle; r.Width -= 1; r.Height -= 1; g.DrawRectangle(p, r); } } } if (m.Msg == WM_CTLCOLORLISTBOX) { IntPtr dropdownHandle = m.LParam; this.BeginInvoke((Action)(() => { PaintDropdownBorder(dropdownHandle); })); } } private void PaintDropdownBorder(IntPtr dropdownHandle) { IntPtr hdc = GetWindowDC(dropdownHandle); if (hdc != IntPtr.Zero) { using (Graphics g = Graphics.FromHdc(hdc)) { using (Pen p = new Pen(Color.White, 2)) { g.DrawRectangle(p, 0, 0, g.VisibleClipBounds.Width, g.VisibleClipBounds.Height); } } ReleaseDC(dropdownHandle, hdc); } } }
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can touch controls
        /// directly without marshalling.
        /// </summary>
        private System.Windows.Forms.Timer _liveUpdateTimer = new System.Windows.Forms.Timer();
        private Label _lblHighPrice = new Label();
        private Label _lblLowPrice = new Label();
        private Label _lblModePrice = new Label();
        private Label _lblMeanPrice = new Label();
        private Label _lblMedianPrice = new Label();
        private Label _lblSpread = new Label();
        private Label _lblAiAdvice = new Label();
        private Label _lblLastUpdated = new Label();
        /// <summary>
        /// These four labels are rewritten on every refresh by UpdateMarketStats: the VWAP pair
        /// come from the live order book, the other pair from stored statistics, and each falls
        /// back to a text containing '--' when its value is not positive.
        /// </summary>
        private Label _lblCurrentBuy = new Label(); // VWAP Buy
        private Label _lblCurrentSell = new Label(); // VWAP Sell
        private Label _lblRealBuy = new Label();     // Stat Buy
        private Label _lblRealSell = new Label();    // Stat Sell
        /// <summary>
        /// Starts at construction time and moves only when the database returns a positive
        /// timestamp, so with no data at all the status stays green for three minutes and then
        /// counts minutes from when the window opened.
        /// </summary>
        private DateTime _lastDataReceivedTime = DateTime.Now;

        /// <summary>
        /// serverName must be non-null, because it is upper-cased for the title; if a layout was
        /// saved, OnLoad later replaces the 1000x650 size with it.
        /// </summary>
        public MarketChartForm(MibeFen.Services.DatabaseManager dbManager, string serverName)
        {
            _dbManager = dbManager;
            _serverName = serverName;
            this.Text = "Botfather Terminal - " + _serverName.ToUpper() + " Market Data";
            Size = new Size(1000, 650);
            this.BackColor = Color.Black;

            // Controls must exist before the timer can tick or OnLoad can select items, because
            // both lead to RefreshChartData, which reads them.
            InitializeUI();

            // An interval of 60000 ms gives one refresh per minute; because the handler blocks the
            // message loop while it runs, a slow database call delays the next tick instead of
            // overlapping with it.
            _liveUpdateTimer.Interval = 60000;
            _liveUpdateTimer.Tick += (s, e) => { RefreshChartData(); };
            _liveUpdateTimer.Start();

            // The timer is stopped and disposed first so no tick can refresh a closing form;
            // SaveLayout runs while the controls still hold the user's selections.
            FormClosing += (s, e) =>
            {
                _liveUpdateTimer.Stop();
                _liveUpdateTimer.Dispose();
                SaveLayout();
            };
        }

        /// <summary>
        /// Builds the header, the plot and the sidebar and wires their events; it only creates and
        /// lays out controls, and no data is read until OnLoad selects items.
        /// </summary>
        private void InitializeUI()
        {
            this.Padding = new Padding(10, 0, 10, 10);

            // A fixed 60-pixel header docked to the top holds the selectors and the chart-type
            // toggles.
            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                Width = this.ClientSize.Width,
                BackColor = Color.FromArgb(0, 0, 0)
            };

            Label lblResource = new Label
            {
                Text = "Resource:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 20)
            };

            // OwnerDrawFixed hands every item to the shared dropdownDrawer, and DropDownList
            // limits the choice to the four listed names, whose text RefreshChartData passes to
            // the database as the resource name.
            _cmbResource = new DarkComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(lblResource.Right + 5, 17),
                Width = 100,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.Yellow,
                DrawMode = DrawMode.OwnerDrawFixed
            };
            _cmbResource.Items.AddRange(new object[] { "Food", "Wood", "Stone", "Iron" });
            // Every selection change refreshes at once; during OnLoad the first selection returns
            // early because the timeframe is still empty.
            _cmbResource.SelectedIndexChanged += (s, e) => { RefreshChartData(); };

            _cmbTimeframe = new DarkComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(_cmbResource.Right + 15, 17),
                Width = 110,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.Yellow,
                DrawMode = DrawMode.OwnerDrawFixed
            };
            // RefreshChartData reads index 1 as 168 hours and any other index as 24, so the order
            // of these items fixes that mapping.
            _cmbTimeframe.Items.AddRange(new object[] { "24 Hours", "7 Days" });
            _cmbTimeframe.SelectedIndexChanged += (s, e) => { RefreshChartData(); };

            // One owner-draw handler serves both combos: the selected row gets a black background,
            // other rows dark gray, and the text is centered in lime.
            DrawItemEventHandler dropdownDrawer = (s, e) =>
            {
                ComboBox cb = s as ComboBox;
                // The index is negative when the combo has no item to draw, so nothing is painted
                // in that case.
                if (e.Index < 0 || cb == null) return;

                // Background
                using (SolidBrush bgBrush = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.Black : Color.FromArgb(40, 40, 40)))
                {
                    e.Graphics.FillRectangle(bgBrush, e.Bounds);
                }

                // Text
                using (SolidBrush textBrush = new SolidBrush(Color.LimeGreen))
                using (StringFormat sf = new StringFormat
                    {
                        LineAlignment = StringAlignment.Center,
                        Alignment = StringAlignment.Center
                    })
                {
                    e.Graphics.DrawString(cb.Items[e.Index].ToString(), e.Font, textBrush, e.Bounds, sf);
                }
            };

            _cmbResource.DrawItem += dropdownDrawer;
            _cmbTimeframe.DrawItem += dropdownDrawer;

            headerPanel.Controls.Add(lblResource);
            headerPanel.Controls.Add(_cmbResource);
            headerPanel.Controls.Add(_cmbTimeframe);

            // --- CHART TYPE TOGGLES (LIME BLOCKS STYLE) ---
            _rbPriceHistory.Text = "Price History";
            // AutoSize is off and widths are fixed, which leaves room after the text for the info
            // mark that radioPainter draws.
            _rbPriceHistory.AutoSize = false;
            _rbPriceHistory.Size = new Size(115, 24);
            _rbPriceHistory.Cursor = Cursors.Hand;
            // All three buttons share ChartType_CheckedChanged, which ignores the button being
            // unchecked, so one change of mode causes one redraw.
            _rbPriceHistory.CheckedChanged += ChartType_CheckedChanged;

            _rbMarketDepth.Text = "Market Depth";
            _rbMarketDepth.AutoSize = false;
            _rbMarketDepth.Size = new Size(120, 24);
            _rbMarketDepth.Cursor = Cursors.Hand;
            _rbMarketDepth.CheckedChanged += ChartType_CheckedChanged;

            _rbWhalePressure.Text = "Whale Pressure";
            _rbWhalePressure.AutoSize = false;
            _rbWhalePressure.Size = new Size(130, 24);
            _rbWhalePressure.Cursor = Cursors.Hand;
            _rbWhalePressure.CheckedChanged += ChartType_CheckedChanged;

            // Replaces the standard radio look: it clears to black, draws a 14-pixel white ring
            // centered vertically, a lime dot when checked, the label text, and a blue 'i' mark
            // right after the text. With the 24-pixel height, circleY is (24 - 14) / 2 = 5, and
            // the 8-pixel dot at offset 3 leaves 3 pixels of ring on each side.
            PaintEventHandler radioPainter = (s, e) =>
            {
                RadioButton rb = s as RadioButton;
                if (rb == null) return;

                // The Paint event runs after the base control has drawn itself, so Clear removes
                // the stock radio glyph before the custom one is drawn.
                e.Graphics.Clear(Color.Black);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                int circleSize = 14;
                int circleY = (rb.Height - circleSize) / 2;
                Rectangle circleRect = new Rectangle(0, circleY, circleSize, circleSize);

                using (SolidBrush bgB = new SolidBrush(Color.Black))
                using (Pen p = new Pen(Color.White, 1.5f))
                {
                    e.Graphics.FillEllipse(bgB, circleRect);
                    e.Graphics.DrawEllipse(p, circleRect);
                }

                if (rb.Checked)
                {
                    int innerSize = 8;
                    Rectangle innerRect = new Rectangle(circleRect.X + 3, circleRect.Y + 3, innerSize, innerSize);
                    using (SolidBrush lime = new SolidBrush(Color.LimeGreen))
                    {
                        e.Graphics.FillEllipse(lime, innerRect);
                    }
                }
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (StringFormat sf = new StringFormat
                    {
                        LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap
                    })
                {
                    // The text starts 6 pixels past the ring, at x = 20, and NoWrap keeps it on
                    // one line inside the 24-pixel height.
                    RectangleF textRect = new RectangleF(circleSize + 6, 0, rb.Width - circleSize - 6, rb.Height);
                    e.Graphics.DrawString(rb.Text, rb.Font, textBrush, textRect, sf);
                    SizeF textSize = e.Graphics.MeasureString(rb.Text, rb.Font);
                    // The mark follows the measured text width plus a 2-pixel gap, so it moves
                    // with the label text rather than with the control width.
                    float iconX = circleSize + 6 + textSize.Width + 2;
                    using (SolidBrush blueB = new SolidBrush(Color.DodgerBlue))
                    {
                        e.Graphics.FillEllipse(blueB, iconX, circleY, 14, 14);
                    }
                    using (Font f = new Font("Times New Roman", 8, FontStyle.Bold | FontStyle.Italic))
                    {
                        e.Graphics.DrawString("i", f, Brushes.White, iconX + 4.5f, circleY + 1);
                    }
                }
            };

            _rbPriceHistory.Paint += radioPainter;
            _rbMarketDepth.Paint += radioPainter;
            _rbWhalePressure.Paint += radioPainter;

            // One ToolTip serves the three radios and the two VWAP labels; the 15000 ms
            // AutoPopDelay keeps the multi-line help up for 15 seconds.
            ToolTip toolTip = new ToolTip();
            toolTip.AutoPopDelay = 15000;
            toolTip.InitialDelay = 300;
            toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            toolTip.ToolTipTitle = "Chart Information";

            toolTip.SetToolTip(_rbPriceHistory,
                "Displays the trend of completed market transactions.\n\n" +
                "• Candlesticks show Open, High, Low, and Close.\n" +
                "• Dashed Yellow Line represents the Mean (Average) price.\n\n" +
                "Use this to identify historical support and resistance levels.");

            toolTip.SetToolTip(_rbMarketDepth,
                "Visualizes the current live order book.\n\n" +
                "• Green Area: The 'Buy Wall' (Bids)\n" +
                "• Red Area: The 'Sell Wall' (Asks)\n\n" +
                "Steep walls indicate strong resistance or support.");

            toolTip.SetToolTip(_rbWhalePressure,
                "Tracks the Net Market Volume over time.\n\n" +
                "• Green Bars: Net Buying Pressure (More Buy volume than Sell)\n" +
                "• Red Bars: Net Selling Pressure (More Sell volume than Buy)\n\n" +
                "Spikes indicate 'Whale' manipulation or heavy trading activity.");
            // The toggles are added before their positions are set; each position is computed from
            // the right edge of the control before it, with 30 pixels after the timeframe combo
            // and 15 between toggles.
            headerPanel.Controls.Add(_rbPriceHistory);
            headerPanel.Controls.Add(_rbMarketDepth);
            headerPanel.Controls.Add(_rbWhalePressure);
            // With the combo at y = 17, the toggles sit at y = 19.
            _rbPriceHistory.Location = new Point(_cmbTimeframe.Right + 30, _cmbTimeframe.Top + 2);
            _rbMarketDepth.Location = new Point(_rbPriceHistory.Right + 15, _rbPriceHistory.Top);
            _rbWhalePressure.Location = new Point(_rbMarketDepth.Right + 15, _rbPriceHistory.Top);

            // Fill docking lets the plot take whatever space the header and the sidebar leave.
            _formsPlot = new ScottPlot.WinForms.FormsPlot
            {
                Dock = DockStyle.Fill
            };

            Panel chartContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5, 5, 5, 15)
            };
            chartContainer.Controls.Add(_formsPlot);

            // --- CUSTOM CURSOR LOGIC ---
            // We create a 1x1 transparent cursor to replace the default arrow
            using (Bitmap noCursor = new Bitmap(1, 1)) { noCursor.SetPixel(0, 0, Color.Transparent); _blankCursor = new Cursor(noCursor.GetHicon()); }
            // MouseMove hides the pointer and moves the overlays; MouseLeave hides both overlays
            // again.
            _formsPlot.MouseMove += FormsPlot_MouseMove;
            _formsPlot.MouseLeave += FormsPlot_MouseLeave;

            // --- SIDEBAR ---
            Panel sidePanel = new Panel { Dock = DockStyle.Right, Width = 150, BackColor = Color.Black, Padding = new Padding(10) };

            // --- SIDEBAR LOGO ---
            PictureBox picSideLogo = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = 65,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand
            };
            // The File.Exists check skips the load when the image is absent; the catch also leaves
            // the picture empty if an existing file fails to load.
            try
            {
                // Ensure path matches your folder structure
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "MibeFen-logo.png");
                if (File.Exists(logoPath))
                {
                    // Image.FromFile keeps the file locked for as long as the image lives.
                    picSideLogo.Image = Image.FromFile(logoPath);
                    this.Disposed += (s, e) => picSideLogo.Image?.Dispose();
                }
            }
            catch { /* Fail silently if image is missing */ }
            LinkLabel lnkSupport = new LinkLabel
            {
                Text = "Premium Support",
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                LinkColor = Color.LimeGreen,
                ActiveLinkColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                LinkBehavior = LinkBehavior.HoverUnderline
            };

            // Shared by the support label and the logo; UseShellExecute hands the address to the
            // shell's default handler, and any failure to start it is swallowed.
            EventHandler openSupport = (s, e) => {
                try { System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "https://vendor.example/premium-botfather-support/", UseShellExecute = true }); } catch { }
            };
            lnkSupport.Click += openSupport;
            picSideLogo.Click += openSupport;

            // Gives each stat label the same docked, 25-pixel, centered look; its default text is
            // what the label shows until the first refresh.
            void StyleStatLabel(Label lbl, string defaultText)
            {
                lbl.Text = defaultText;
                lbl.Dock = DockStyle.Top;
                lbl.Height = 25;
                lbl.ForeColor = Color.White;
                lbl.Font = new Font("Segoe UI", 9);
                lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            }
            // The header text is replaced with the timeframe's name on every refresh by
            // UpdateMarketStats.
            _lblStatsHeader.Text = "24HR STATS";
            _lblStatsHeader.Dock = DockStyle.Top;
            _lblStatsHeader.Height = 40;
            _lblStatsHeader.ForeColor = Color.Gold;
            _lblStatsHeader.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            _lblStatsHeader.TextAlign = System.Drawing.ContentAlignment.BottomCenter;

            Label lblCurHeader = new Label { Text = "CURRENT PRICE", Dock = DockStyle.Top, Height = 35, ForeColor = Color.Gold, Font = new Font("Segoe UI", 10, FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.BottomCenter };

            StyleStatLabel(_lblHighPrice, "High: --");
            StyleStatLabel(_lblLowPrice, "Low: --");
            StyleStatLabel(_lblMedianPrice, "Median: --");
            StyleStatLabel(_lblRealBuy, "Buy: --");
            StyleStatLabel(_lblRealSell, "Sell: --");
            StyleStatLabel(_lblSpread, "Spread: --");
           
            StyleStatLabel(_lblCurrentBuy, "VWAP Buy: --");
            StyleStatLabel(_lblCurrentSell, "VWAP Sell: --");
            // Update the paint logic for both labels
            PaintEventHandler infoPainter = (s, e) => {
                Label l = s as Label;
                if (l == null || l.Text.Contains("--")) return;

                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                SizeF textSize = e.Graphics.MeasureString(l.Text, l.Font);
                float iconX = (l.Width - textSize.Width) / 2 + textSize.Width + 2;
                float iconY = (l.Height - 14) / 2;

                using (SolidBrush b = new SolidBrush(Color.DodgerBlue))
                    e.Graphics.FillEllipse(b, iconX, iconY, 14, 14);
                using (Font f = new Font("Times New Roman", 8, FontStyle.Bold | FontStyle.Italic))
                    e.Graphics.DrawString("i", f, Brushes.White, iconX + 4.5f, iconY + 1);
            };
            _lblCurrentBuy.Paint += infoPainter;
            _lblCurrentSell.Paint += infoPainter;
            toolTip.SetToolTip(_lblCurrentBuy,
                "Volume Weighted Average Price (VWAP)\n\n" +
                "The average price paid for all 'Buy' orders,\n" +
                "adjusted for volume. Used to find the\n" +
                "true underlying demand.");

            toolTip.SetToolTip(_lblCurrentSell,
                "Volume Weighted Average Price (VWAP)\n\n" +
                "The average price paid for all 'Sell' orders,\n" +
                "adjusted for volume. Used to find the\n" +
                "true underlying supply.");
            // The advice label is taller and bold; UpdateMarketStats recolors it based on the
            // advice text.
            StyleStatLabel(_lblAiAdvice, "Botfather AI: --");
            _lblAiAdvice.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _lblAiAdvice.Height = 35;
            // This text and its gray color last only until the first RefreshChartData, which
            // overwrites both with the freshness status.
            _lblLastUpdated.Text = "Last Updated:\n--:--:--";
            _lblLastUpdated.ForeColor = Color.Gray;
            _lblLastUpdated.Font = new Font("Consolas", 8, FontStyle.Bold);
            _lblLastUpdated.AutoSize = false;
            _lblLastUpdated.Dock = DockStyle.Bottom;
            _lblLastUpdated.Height = 35;
            _lblLastUpdated.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;     // <--- Centered
            _lblLastUpdated.Cursor = Cursors.Hand;
            // The yellow 'Refreshing...' text is replaced within the same call, because
            // RefreshChartData runs synchronously and sets new text and color before the label
            // repaints; it stays only if no resource or timeframe is selected and the refresh
            // returns early.
            _lblLastUpdated.Click += (s, e) =>
            {
                _lblLastUpdated.Text = "Refreshing...";
                _lblLastUpdated.ForeColor = Color.Yellow;

                RefreshChartData(); // This handles the green text reset
            };
            PictureBox picDonateSide = new PictureBox
            {
                Dock = DockStyle.Bottom,
                Height = 45, // Button height + padding
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Hand,
                Padding = new Padding(0, 0, 10, 5) // Push slightly higher from the very bottom edge
            
            };

            // The missing-file case throws on purpose, so it shares the catch block with load
            // failures and both take the single fallback path.
            try
            {
                // Ensure btn_donate_LG.gif is in your images folder
                string donatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "btn_donate_LG.gif");
                if (File.Exists(donatePath))
                {
                    picDonateSide.Image = Image.FromFile(donatePath);
                    this.Disposed += (s, e) => picDonateSide.Image?.Dispose();
                }
                else
                {
                    throw new Exception(); // Trigger fallback if file missing
                }
            }
            catch
            {
                // FALLBACK: Charcoal background with Yellow Text if the image fails
                Bitmap fallbackBtn = new Bitmap(100, 30);
                // The 100x30 bitmap is drawn once here and becomes the picture's image, with the
                // text centered both ways in its full rectangle.
                using (Graphics g = Graphics.FromImage(fallbackBtn))
                {
                    g.Clear(System.Drawing.Color.FromArgb(64, 64, 64)); // Charcoal Gray
                    g.DrawString("DONATE", new Font("Segoe UI", 10, FontStyle.Bold),
                                 Brushes.Yellow, new RectangleF(0, 0, 100, 30),
                                 new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
                picDonateSide.Image = fallbackBtn;
            }
            // Any failure to open the address is swallowed, like the support handler above.
            picDonateSide.Click += (s, e) => {
                try { System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "https://vendor.example/donate", UseShellExecute = true }); } catch { }
            };

            // Windows Forms docks children from the back of the z-order to the front, so the add
            // order and the SendToBack and BringToFront calls below decide where each docked
            // control ends up.
            sidePanel.Controls.Add(picSideLogo);
            sidePanel.Controls.Add(lnkSupport);
            sidePanel.Controls.Add(_lblStatsHeader);

            sidePanel.Controls.Add(_lblHighPrice);
            sidePanel.Controls.Add(_lblLowPrice);
            sidePanel.Controls.Add(_lblMedianPrice);
            sidePanel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 10 });
            sidePanel.Controls.Add(lblCurHeader);
            sidePanel.Controls.Add(_lblRealBuy);
            sidePanel.Controls.Add(_lblRealSell);

            sidePanel.Controls.Add(_lblSpread);
            sidePanel.Controls.Add(_lblCurrentBuy);
            sidePanel.Controls.Add(_lblCurrentSell);
            sidePanel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 10 });
            sidePanel.Controls.Add(_lblAiAdvice);

            // The form's own z-order is settled by _formsPlot.BringToFront at the end, so the add
            // order here matters only for the header and the sidebar.
            this.Controls.Add(sidePanel);
            this.Controls.Add(_formsPlot);
            this.Controls.Add(headerPanel);
            sidePanel.Controls.Add(_lblLastUpdated);
            sidePanel.Controls.Add(picDonateSide);
            // These two are sent to the back, so they dock before everything else and take the
            // bottom edge, with the donate picture, sent back last, lowest of all.
            _lblLastUpdated.SendToBack();
            picDonateSide.SendToBack();
            // Use this sequence to ensure they are layered correctly:
            picSideLogo.BringToFront();
            // Each BringToFront moves a control to the front, and docking runs from back to front,
            // so controls brought forward earlier dock earlier and sit higher in the top-docked
            // stack; the logo, brought forward first, stays above the support label, and so on
            // down to the advice label.
            lnkSupport.BringToFront();
            _lblStatsHeader.BringToFront();
            _lblHighPrice.BringToFront();
            _lblLowPrice.BringToFront();
            _lblMedianPrice.BringToFront();
            lblCurHeader.BringToFront();
            _lblRealBuy.BringToFront();   // Stat
            _lblRealSell.BringToFront();  // Stat
            _lblSpread.BringToFront();
            _lblCurrentBuy.BringToFront();
            _lblCurrentSell.BringToFront();
            _lblAiAdvice.BringToFront();
            // Bringing the plot to the front of the form's controls makes it dock last, so its
            // Fill takes only the space the header and the sidebar leave.
            _formsPlot.BringToFront();
        }
        /// <summary>
        /// A switch of mode raises CheckedChanged on both the old and the new button; only the
        /// newly checked one triggers a refresh, so each switch redraws once.
        /// </summary>
        private void ChartType_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null && rb.Checked) RefreshChartData();
        }
        /// <summary>
        /// Called after every draw and on the empty-data paths too, because _formsPlot.Reset leaves
        /// a plot with default styling, and an empty chart should still show the black theme.
        /// </summary>
        private void ApplyChartFormatting()
        {
            _formsPlot.Plot.FigureBackground.Color = ScottPlot.Colors.Black;
            _formsPlot.Plot.DataBackground.Color = ScottPlot.Colors.Black;
            _formsPlot.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#333333");

            // The colors are set on all four frame edges and on the tick labels separately, so the
            // frame lines get the 2-pixel width even where no ticks are drawn.
            _formsPlot.Plot.Axes.Color(ScottPlot.Colors.White);
            _formsPlot.Plot.Axes.Bottom.FrameLineStyle.Color = ScottPlot.Colors.White;
            _formsPlot.Plot.Axes.Bottom.FrameLineStyle.Width = 2;
            _formsPlot.Plot.Axes.Left.FrameLineStyle.Color = ScottPlot.Colors.White;
            _formsPlot.Plot.Axes.Left.FrameLineStyle.Width = 2;
            _formsPlot.Plot.Axes.Right.FrameLineStyle.Color = ScottPlot.Colors.White;
            _formsPlot.Plot.Axes.Right.FrameLineStyle.Width = 2;
            _formsPlot.Plot.Axes.Top.FrameLineStyle.Color = ScottPlot.Colors.White;
            _formsPlot.Plot.Axes.Top.FrameLineStyle.Width = 2;

            _formsPlot.Plot.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Colors.LimeGreen;
            _formsPlot.Plot.Axes.Left.TickLabelStyle.ForeColor = ScottPlot.Colors.LimeGreen;
            _formsPlot.Plot.Axes.Title.Label.ForeColor = ScottPlot.Colors.White;
        }
        /// <summary>
        /// Returns with nothing changed until both drop-downs have a selection; after that it
        /// updates the freshness label, clears the plot and calls one drawing method, or none while
        /// no chart type is checked, which is the case partway through OnLoad.
        /// </summary>
        private void RefreshChartData()
        {
            if (_cmbResource.SelectedItem == null || _cmbTimeframe.SelectedItem == null) return;

            string res = _cmbResource.SelectedItem.ToString();
            // Timeframe index 1 means 168 hours (7 x 24); any other index, including 0, means 24.
            int hoursBack = (_cmbTimeframe.SelectedIndex == 1) ? 168 : 24;

            // --- FRESH DATA CHECK ---
            long latestTs = _dbManager.GetLatestMarketTimestamp(_serverName, res);
            // A timestamp of 0 or less means nothing was found, so the previous time is kept and
            // the offline timer keeps counting from it.
            if (latestTs > 0)
            {
                // The stored value is Unix seconds, converted to local wall-clock time so it can
                // be compared with DateTime.Now below.
                _lastDataReceivedTime = DateTimeOffset.FromUnixTimeSeconds(latestTs).ToLocalTime().DateTime;
            }

            // Check if any new data has arrived in the last 3 MINUTES
            TimeSpan timeSinceFetch = DateTime.Now - _lastDataReceivedTime;

            // Example: with the newest data at 12:00:00 and the time now 12:04:30, 4.5 minutes
            // have passed, shown in red as 'OFFLINE: 4m AGO' because the cast truncates; at
            // 12:02:59 the label stays green and shows the data's time.
            if (timeSinceFetch.TotalMinutes >= 3)
            {
                // Use the actual time since the last successful fetch
                _lblLastUpdated.Text = $"OFFLINE:\n{(int)timeSinceFetch.TotalMinutes}m AGO";
                _lblLastUpdated.ForeColor = Color.Red;
            }
            else
            {
                // Normal successful update display
                _lblLastUpdated.Text = $"Last Updated:\n{_lastDataReceivedTime:HH:mm:ss}";
                _lblLastUpdated.ForeColor = Color.LimeGreen;
            }

            // Reset discards every plottable and axis setting, so each drawing method rebuilds its
            // series, formatters, overlays and styling from scratch.
            _formsPlot.Reset();

            if (_rbPriceHistory.Checked) LoadChartData(res, hoursBack);
            else if (_rbMarketDepth.Checked) DrawMarketDepth(res, hoursBack);
            else if (_rbWhalePressure.Checked) DrawWhalePressure(res, hoursBack);
        }
        /// <summary>
        /// Draws sell-side history as candlesticks with a dashed mean line; the sidebar is updated
        /// first, so the stats change even when there is no history to draw.
        /// </summary>
        private void LoadChartData(string resource, int hoursBack)
        {
            UpdateMarketStats(resource, "Sell", hoursBack); // <-- Pass in hoursBack
            var history = _dbManager.GetMarketHistory(_serverName, resource, "Sell", hoursBack);
            // With no rows the plot is left empty but still styled and refreshed, and no crosshair
            // or tooltip is created.
            if (history == null || history.Count == 0) { ApplyChartFormatting(); _formsPlot.Refresh(); return; }

            _formsPlot.Plot.HideLegend();
            // The title shows '7D' only for exactly 168 hours, matching the mapping in
            // RefreshChartData.
            _formsPlot.Plot.Title((resource.ToUpper() + " - " + (hoursBack == 168 ? "7D" : "24H") + " TREND"));

            // AGGREGATION: 24h = 15min candles (96pts), 7d = 60min candles (168pts)
            int interval = (hoursBack == 168) ? 60 : 15;
            var candles = MibeFen.Services.MathEngine.ConvertToCandlesticks(history, interval);

            // The candles come from a converter given the raw history and the interval in minutes.
            _formsPlot.Plot.Add.Candlestick(candles);

            // The mean is taken over the raw sell prices, not the candles, so every record counts
            // equally whichever bucket it falls in.
            var avgLine = _formsPlot.Plot.Add.HorizontalLine(history.Average(h => h.Price));
            avgLine.Color = ScottPlot.Colors.Yellow.WithAlpha(.5);
            avgLine.LinePattern = ScottPlot.LinePattern.Dashed;
            avgLine.LineWidth = 2;

            // Candle positions are dates, so the bottom axis needs date-time ticks, and this has
            // to be set again after every Reset.
            _formsPlot.Plot.Axes.DateTimeTicksBottom();
            // The overlays are added after the series, so they are drawn on top of the candles.
            SetupCrosshairAndTooltip();
            // Autoscaling happens after all plottables exist, so the hidden overlays at (0, 0) are
            // part of the scaled set too.
            _formsPlot.Plot.Axes.AutoScale();
            ApplyChartFormatting();
            _formsPlot.Refresh();
        }
        /// <summary>
        /// Draws cumulative depth curves from the latest order book: bids add up from the highest
        /// price downward and asks from the lowest price upward, so each point shows the total
        /// volume available out to that price. The hoursBack value is used only for the sidebar
        /// stats.
        /// </summary>
        private void DrawMarketDepth(string resource, int hoursBack)
        {
            // Update the side panel with new Buy/Sell VWAP data
            UpdateMarketStats(resource, "Sell", hoursBack);

            // 1. Fetch Book Data
            var book = _dbManager.GetLatestOrderBook(_serverName, resource);
            // The book and both lists are used without null checks, so GetLatestOrderBook must
            // return an object with non-null Buys and Sells.
            var bids = book.Buys;
            var asks = book.Sells;

            // A message is drawn only when both sides are empty; when just one side is empty, only
            // that curve is skipped.
            if (bids.Count == 0 && asks.Count == 0)
            {
                _formsPlot.Plot.Add.Text("No order book data available.", 0, 0).LabelFontColor = ScottPlot.Colors.White;
                ApplyChartFormatting();
                _formsPlot.Refresh();
                return;
            }

            // --- DRAW BIDS (BUY WALL) ---
            // Bids: Highest Price -> Lowest Price (Descending X, Ascending Y)
            var sortedBids = bids.OrderByDescending(b => b.Price).ToList();
            if (sortedBids.Any())
            {
                // One extra slot holds the closing point at zero volume.
                double[] x = new double[sortedBids.Count + 1];
                double[] y = new double[sortedBids.Count + 1];
                double currentVol = 0;

                for (int i = 0; i < sortedBids.Count; i++)
                {
                    // Example: bids of 10 at 5.0 and 20 at 4.0 sort to prices 5.0 and 4.0 with
                    // running volume 10 and 30; the floor point adds 3.999 at 0, giving x = [5, 4,
                    // 3.999] and y = [10, 30, 0].
                    currentVol += sortedBids[i].Amount;
                    x[i] = sortedBids[i].Price;
                    y[i] = currentVol;
                }

                // Add a "floor" point at the furthest price (Lowest Bid) to close the shape at 0 volume
                x[sortedBids.Count] = sortedBids.Last().Price - 0.001;
                y[sortedBids.Count] = 0;

                // The line and the fill use the same arrays, so the outline and the shaded area
                // always match.
                var sc = _formsPlot.Plot.Add.ScatterLine(x, y);
                sc.LineColor = ScottPlot.Colors.LimeGreen;
                sc.LineWidth = 2;
                // Use the x and y arrays we already built
                var fill = _formsPlot.Plot.Add.FillY(x, y, x.Select(_ => 0.0).ToArray());
                fill.FillColor = ScottPlot.Colors.LimeGreen.WithAlpha(0.3);
            }

            // --- DRAW ASKS (SELL WALL) ---
            // Asks: Lowest Price -> Highest Price (Ascending X, Ascending Y)
            var sortedAsks = asks.OrderBy(a => a.Price).ToList();
            // Example: asks of 15 at 6.0 and 5 at 7.0 give x = [5.999, 6, 7] and y = [0, 15, 20];
            // the leading zero point sits 0.001 below the best ask, so the red area rises from the
            // axis there.
            if (sortedAsks.Any())
            {
                double[] x = new double[sortedAsks.Count + 1];
                double[] y = new double[sortedAsks.Count + 1];

                // Add a "start" point at the closest Ask (just below lowest ask) at 0 volume
                x[0] = sortedAsks.First().Price - 0.001;
                y[0] = 0;

                double currentVol = 0;
                for (int i = 0; i < sortedAsks.Count; i++)
                {
                    currentVol += sortedAsks[i].Amount;
                    x[i + 1] = sortedAsks[i].Price;
                    y[i + 1] = currentVol;
                }

                var sc = _formsPlot.Plot.Add.ScatterLine(x, y);
                sc.LineColor = ScottPlot.Colors.Red;
                sc.LineWidth = 2;
                // Use x and y here too so the first argument is a double[]
                var fill = _formsPlot.Plot.Add.FillY(x, y, x.Select(_ => 0.0).ToArray());
                fill.FillColor = ScottPlot.Colors.Red.WithAlpha(0.3);
            }

            // The title has no timeframe because the book is a single latest snapshot.
            _formsPlot.Plot.Title(resource.ToUpper() + " - LIVE MARKET DEPTH");

            // 1. Create the custom formatter using the variable 'v' (the number on the axis)
            var customFormatter = new ScottPlot.TickGenerators.NumericAutomatic();
            // Example: 1,600,000,000 becomes '1.6B' and 2,500 becomes '2.5K'; values under 1,000,
            // including negatives, fall through to the plain ToString.
            customFormatter.LabelFormatter = (double v) => {
                if (v >= 1000000000) return (v / 1000000000).ToString("0.##") + "B";
                if (v >= 1000000) return (v / 1000000).ToString("0.##") + "M";
                if (v >= 1000) return (v / 1000).ToString("0.##") + "K";
                return v.ToString();
            };

            // 2. Apply this ONLY to the Left Y-Axis (where 1.6B is happening)
            _formsPlot.Plot.Axes.Left.TickGenerator = customFormatter;

            SetupCrosshairAndTooltip();
            _formsPlot.Plot.Axes.AutoScale();
            ApplyChartFormatting();
            _formsPlot.Refresh();
        }
        /// <summary>
        /// Draws one bar per imbalance record at its local time, green when net buy pressure is
        /// positive and red otherwise, around a white zero line.
        /// </summary>
        private void DrawWhalePressure(string resource, int hoursBack)
        {
            UpdateMarketStats(resource, "Sell", hoursBack);

            // 1. Fetch the net pressure data for the selected timeframe
            var imbalance = _dbManager.GetMarketImbalance(_serverName, resource, hoursBack);
            // The list must be non-null; an empty one leaves a styled, empty plot with no
            // overlays.
            if (imbalance.Count == 0) { ApplyChartFormatting(); _formsPlot.Refresh(); return; }

            List<ScottPlot.Bar> bars = new List<ScottPlot.Bar>();

            // 2. Create independent bars for each record
            // This removes the "jump" because Bar 2 doesn't start where Bar 1 ended.
            foreach (var record in imbalance)
            {
                // Correct way to get OADate from a Unix Timestamp
                double timeOAD = DateTimeOffset.FromUnixTimeSeconds(record.Timestamp).DateTime.ToLocalTime().ToOADate();

                // Size is in OADate days, so 1/1440 of a day makes every bar one minute wide in
                // either timeframe; a net value of exactly zero is colored red.
                bars.Add(new ScottPlot.Bar()
                {
                    Position = timeOAD,
                    Value = record.NetBuyPressure,
                    // Width should be consistent for independent bars to look uniform
                    Size = 1.0 / 1440.0,
                    FillColor = record.NetBuyPressure > 0 ? ScottPlot.Colors.LimeGreen : ScottPlot.Colors.Red,
                    LineColor = ScottPlot.Colors.Transparent // Cleaner look without individual outlines
                });
            }
            // All bars go into one plottable, which autoscale and the zero line share.
            _formsPlot.Plot.Add.Bars(bars);

            // 3. Zero Baseline
            var zeroLine = _formsPlot.Plot.Add.HorizontalLine(0);
            zeroLine.Color = ScottPlot.Colors.White;
            zeroLine.LineWidth = 2;
            zeroLine.LinePattern = ScottPlot.LinePattern.Solid;

            // 4. Update Title
            _formsPlot.Plot.Title(resource.ToUpper() + " - " + (hoursBack == 168 ? "7D" : "24H") + " WHALE PRESSURE (NET VOLUME)");

            // Bar positions are OADates, so the bottom axis needs date-time ticks.
            _formsPlot.Plot.Axes.DateTimeTicksBottom();

            // 2. Create Shorthand Formatter (Handles Negative Signs)
            // This is used on the Y-Axis to keep the labels small
            var volFormatter = new ScottPlot.TickGenerators.NumericAutomatic();
            // Works on the absolute value and puts the sign back, so -2,500,000 becomes '-2.5M'
            // and -250 becomes '-250'; these are the same rules FormatVolume uses for the tooltip.
            volFormatter.LabelFormatter = (double v) => {
                double absV = Math.Abs(v);
                string sign = v < 0 ? "-" : "";
                if (absV >= 1000000000) return sign + (absV / 1000000000).ToString("0.##") + "B";
                if (absV >= 1000000) return sign + (absV / 1000000).ToString("0.##") + "M";
                if (absV >= 1000) return sign + (absV / 1000).ToString("0.##") + "K";
                return sign + absV.ToString("0");
            };

            // Apply specifically to the Left Axis
            _formsPlot.Plot.Axes.Left.TickGenerator = volFormatter;

            // Overlays are recreated after the bars and the zero line, so they are drawn above
            // them.
            SetupCrosshairAndTooltip();
            _formsPlot.Plot.Axes.AutoScale();
            ApplyChartFormatting();
            _formsPlot.Refresh();
        }
        /// <summary>
        /// Fills the sidebar from two sources: stored statistics for the server, giving high, low,
        /// median, the current stat prices, spread and advice, and a VWAP computed over the latest
        /// order book. The stats row is the one whose resource name matches case-insensitively.
        /// </summary>
        private void UpdateMarketStats(string resource, string orderType, int hoursBack)
        {
            // Define colors
            Color brandBlue = System.Drawing.ColorTranslator.FromHtml("#89CFF0");

            // 1. Get statistics from historical DB (Top Stats)
            var allStats = _dbManager.GetComprehensiveMarketStats(_serverName);
            // Stats for every resource are fetched and filtered here; no match leaves stats null,
            // which the N/A branch below handles.
            var stats = allStats.FirstOrDefault(s => s.Resource.Equals(resource, StringComparison.OrdinalIgnoreCase));

            // --- Helper for VWAP Calculation ---
            double CalculateWeightedAvg(List<MibeFen.Models.OrderBookEntry> entries)
            {
                if (entries == null || !entries.Any()) return 0;
                double totalVol = entries.Sum(v => v.Amount);
                if (totalVol == 0) return 0;
                double sumPriceVol = entries.Sum(w => w.Price * w.Amount);
                return sumPriceVol / totalVol;
            }

            // --- Calculate Independent VWAP (Live) ---
            var book = _dbManager.GetLatestOrderBook(_serverName, resource);
            var buys = book.Buys;
            var sells = book.Sells;

            double weightedBuy = CalculateWeightedAvg(buys);
            double weightedSell = CalculateWeightedAvg(sells);

            // Current Stat Prices (Real Bot Prices)
            double statBuy = stats?.CurrentBuyPrice ?? 0;
            double statSell = stats?.CurrentSellPrice ?? 0;
             
            // --- Sidebar 0: "Stat" Current Price (REAL PRICE) ---
            _lblRealBuy.Text = statBuy > 0 ? $"Buy: {statBuy:0.000}" : "Buy: --";
            _lblRealSell.Text = statSell > 0 ? $"Sell: {statSell:0.000}" : "Sell: --";
            _lblRealBuy.ForeColor = Color.LimeGreen;
            _lblRealSell.ForeColor = Color.OrangeRed;

            // --- Sidebar 1: VWAP Current Price (MARKET DEPTH) ---
            _lblCurrentBuy.Text = weightedBuy > 0 ? $"VWAP Buy: {weightedBuy:0.000}" : "VWAP Buy: --";
            _lblCurrentSell.Text = weightedSell > 0 ? $"VWAP Sell: {weightedSell:0.000}" : "VWAP Sell: --";

            // IMPORTANT: Reset the colors here so it's not stuck on grey
            _lblCurrentBuy.ForeColor = Color.LightGreen;
            _lblCurrentSell.ForeColor = Color.LightCoral;

            // The header and the high, low, mean, median and mode values follow the chosen
            // timeframe; spread and advice are the same in both.
            bool is7d = hoursBack == 168;
            _lblStatsHeader.Text = is7d ? "7 DAY STATS" : "24HR STATS";

            // The high of the chosen timeframe decides this branch; a zero there shows N/A
            // everywhere and leaves the earlier colors on the high, low, median and spread labels.
            if (stats == null || (is7d ? stats.High7d : stats.High24h) == 0)
            {
                _lblSpread.Text = "Spread: N/A";
                _lblHighPrice.Text = "High: N/A";
                _lblLowPrice.Text = "Low: N/A";
                _lblMeanPrice.Text = "Mean: N/A";
                _lblMedianPrice.Text = "Median: N/A";
                _lblModePrice.Text = "Mode: N/A";
                _lblAiAdvice.Text = "Botfather AI: N/A";
                _lblAiAdvice.ForeColor = Color.Gray;
                return;
            }

            // Each value is taken from the 24-hour or the 7-day field of the same stats row, based
            // on the timeframe.
            double displayHigh = is7d ? stats.High7d : stats.High24h;
            double displayLow = is7d ? stats.Low7d : stats.Low24h;
            double displayMean = is7d ? stats.Mean7d : stats.Mean24h;
            double displayMedian = is7d ? stats.Median7d : stats.Median24h;
            double displayMode = is7d ? stats.Mode7d : stats.Mode24h;

            // Spread is printed as stored, without the zero check used for the prices.
            _lblSpread.Text = $"Spread: {stats.Spread:0.000}";
            _lblSpread.ForeColor = brandBlue;

            _lblHighPrice.Text = $"High: {displayHigh:0.000}";
            _lblLowPrice.Text = $"Low: {displayLow:0.000}";
            _lblMeanPrice.Text = $"Mean: {displayMean:0.000}";
            _lblMedianPrice.Text = $"Median: {displayMedian:0.000}";
            _lblModePrice.Text = $"Mode: {displayMode:0.000}";

            _lblHighPrice.ForeColor = Color.LimeGreen;
            _lblLowPrice.ForeColor = Color.OrangeRed;
            _lblMeanPrice.ForeColor = brandBlue;
            _lblMedianPrice.ForeColor = Color.Magenta;
            _lblModePrice.ForeColor = Color.Yellow;

            // Advice is matched exactly and by case: 'BUY' is lime, 'SELL' red, anything else
            // orange; a null advice leaves only the prefix, since string concatenation treats null
            // as empty.
            string advice = stats.Advice;
            _lblAiAdvice.Text = "Botfather AI: " + advice;
            if (advice == "BUY") _lblAiAdvice.ForeColor = Color.LimeGreen;
            else if (advice == "SELL") _lblAiAdvice.ForeColor = Color.Red;
            else _lblAiAdvice.ForeColor = Color.Orange;
        }
        /// <summary>
        /// Adds a hidden crosshair and an empty, hidden text label to the current plot and keeps
        /// them in fields for the mouse handlers; it has to run after Reset on every draw, because
        /// the earlier overlays belonged to the discarded plot.
        /// </summary>
        private void SetupCrosshairAndTooltip()
        {
            // 1. Initialize Crosshair
            _crosshair = _formsPlot.Plot.Add.Crosshair(0, 0);
            _crosshair.IsVisible = false;
            _crosshair.LineColor = ScottPlot.Colors.Yellow.WithAlpha(.5);
            _crosshair.LineWidth = 1;

            // 2. Initialize Tooltip
            _tooltip = _formsPlot.Plot.Add.Text("", 0, 0);
            _tooltip.IsVisible = false;
            _tooltip.LabelFontColor = ScottPlot.Colors.LimeGreen;
            _tooltip.LabelBackgroundColor = ScottPlot.Colors.Black;
            _tooltip.LabelBorderColor = ScottPlot.Colors.LimeGreen;
            _tooltip.LabelBorderWidth = 1;
        }
        /// <summary>
        /// Example: 1,234,567 gives '1.23M', -999 gives '-999', and 0.4 gives '0'.
        /// </summary>
        private string FormatVolume(double v)
        {
            double absV = Math.Abs(v);
            string sign = v < 0 ? "-" : "";
            if (absV >= 1000000000) return sign + (absV / 1000000000).ToString("0.##") + "B";
            if (absV >= 1000000) return sign + (absV / 1000000).ToString("0.##") + "M";
            if (absV >= 1000) return sign + (absV / 1000).ToString("0.##") + "K";
            return sign + absV.ToString("0");
        }
        /// <summary>
        /// Swaps in the blank cursor once, converts the pixel position to plot coordinates, picks
        /// the tooltip text by chart mode and redraws; it does nothing more until a draw has
        /// created the overlays.
        /// </summary>
        private void FormsPlot_MouseMove(object sender, MouseEventArgs e)
        {
            if (_blankCursor != null && _formsPlot.Cursor != _blankCursor)
                _formsPlot.Cursor = _blankCursor;

            if (_crosshair == null || _tooltip == null) return;

            // Pixel positions are mapped through the current axis limits, so the values follow the
            // last autoscale or any user zoom.
            ScottPlot.Coordinates coordinates = _formsPlot.Plot.GetCoordinates(e.X, e.Y);

            // --- SMART EDGE DETECTION ---
            // Determine if mouse is in the right or bottom half of the chart
            bool isRightSide = e.X > (_formsPlot.Width / 2);
            bool isBottomSide = e.Y > (_formsPlot.Height / 2);

            if (isRightSide && isBottomSide) _tooltip.Alignment = ScottPlot.Alignment.LowerRight;
            else if (isRightSide) _tooltip.Alignment = ScottPlot.Alignment.UpperRight;
            else if (isBottomSide) _tooltip.Alignment = ScottPlot.Alignment.LowerLeft;
            else _tooltip.Alignment = ScottPlot.Alignment.UpperLeft;

            // --- 1. UPDATE TOOLTIP TEXT ---
            if (_rbMarketDepth.Checked)
            {
                // In depth mode, X is price and Y is cumulative volume, so the time conversion is
                // skipped.
                string shortVol = FormatVolume(coordinates.Y);
                _tooltip.LabelText = $" Price: {coordinates.X:0.000} \n Vol: {shortVol} ";
            }
            else if (_rbWhalePressure.Checked)
            {
                string shortVol = FormatVolume(coordinates.Y);
                // DateTime.FromOADate throws for x values outside the range it accepts, so the
                // catch drops the time line and shows the volume alone.
                try
                {
                    DateTime xDate = DateTime.FromOADate(coordinates.X);
                    _tooltip.LabelText = $" Time: {xDate:HH:mm} \n Net Vol: {shortVol} ";
                }
                catch
                {
                    _tooltip.LabelText = " Net Vol: " + shortVol + " ";
                }
            }
            else
            {
                // Price history uses a date on X and price on Y; the month and day are shown
                // because the 7-day view spans several days.
                try
                {
                    DateTime xDate = DateTime.FromOADate(coordinates.X);
                    _tooltip.LabelText = $" Time: {xDate:MM/dd HH:mm} \n Price: {coordinates.Y:0.000} ";
                }
                catch
                {
                    _tooltip.LabelText = $" Price: {coordinates.Y:0.000} ";
                }
            }

            // --- 2. UPDATE POSITIONS ---
            _crosshair.Position = coordinates;
            _crosshair.IsVisible = true;

            _tooltip.Location = coordinates; // Anchored to mouse, but Alignment handles the offset
            _tooltip.IsVisible = true;

            // The whole plot is redrawn on every mouse move so the overlays follow the pointer.
            _formsPlot.Refresh();
        }
        private void FormsPlot_MouseLeave(object sender, EventArgs e)
        {
            // The null checks cover a pointer that leaves before anything has been drawn.
            if (_crosshair != null) _crosshair.IsVisible = false;
            if (_tooltip != null) _tooltip.IsVisible = false; // <--- HIDE ON EXIT
            _formsPlot.Refresh();
        }
        /// <summary>
        /// Stores position, size, window state and the chart selections under a per-server key in
        /// the shared settings, loading the full settings first so that other windows' layouts are
        /// kept.
        /// </summary>
        private void SaveLayout()
        {
            // The saved chart type is the toggle's label text, which OnLoad compares against the
            // same three strings.
            string type = "Price History";
            if (_rbMarketDepth.Checked) type = "Market Depth";
            else if (_rbWhalePressure.Checked) type = "Whale Pressure";

            // When nothing is selected, 'Food' and index 0 are saved, the same first items that
            // OnLoad falls back to.
            var newSettings = new MarketSettings
            {
                LastResource = _cmbResource.SelectedItem?.ToString() ?? "Food",
                LastTimeframeIndex = _cmbTimeframe.SelectedIndex >= 0 ? _cmbTimeframe.SelectedIndex : 0,
                LastChartType = type
            };
            var globalSettings = MibeFen.Services.SettingsManager.Load(_dbManager);
            // Settings with no layout dictionary get a new one, so the assignment below cannot
            // fail on null.
            if (globalSettings.FormLayouts == null) globalSettings.FormLayouts = new Dictionary<string, MibeFen.Models.WindowLayout>();

            // Lower-casing makes the key independent of how the server name is cased; for a server
            // 'EU1' the key is 'marketchart_eu1', the same key OnLoad reads.
            string key = ("marketchart_" + _serverName).ToLower();
            // Don't save Minimized state. If minimized, keep previous Normal size/pos
            if (this.WindowState == FormWindowState.Minimized) return;
            // When minimized the method has already returned, so nothing is saved, neither
            // geometry nor chart choices, and the previous entry stays; State is stored as the int
            // value of FormWindowState.
            globalSettings.FormLayouts[key] = new MibeFen.Models.WindowLayout
            {
                X = this.Location.X,
                Y = this.Location.Y,
                Width = this.Width,
                Height = this.Height,
                State = (int)this.WindowState,
                CustomData = System.Text.Json.JsonSerializer.Serialize(newSettings)
            };

            // Writes back the whole settings object, including the entry just replaced.
            MibeFen.Services.SettingsManager.Save(globalSettings);
            // The global SettingsManager handles the JSON saving
        }
        /// <summary>
        /// Restores geometry and selections before the first draw. Setting the combos raises
        /// SelectedIndexChanged, but no toggle is checked yet, so those refreshes only update the
        /// status label; checking a toggle then raises ChartType_CheckedChanged, which draws.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 1. Set Defaults
            string savedType = "Price History";

            // Load from Global Settings
            var globalSettings = MibeFen.Services.SettingsManager.Load(_dbManager);
            string key = ("marketchart_" + _serverName).ToLower();

            // Without a saved entry, the defaults apply: Price History, the first resource and 24
            // hours.
            if (globalSettings.FormLayouts != null && globalSettings.FormLayouts.TryGetValue(key, out var layout))
            {
                // An X of -1 skips the geometry restore and keeps the default start position; the
                // chart selections are still read.
                if (layout.X != -1) // SAFETY CHECK
                {
                    this.StartPosition = FormStartPosition.Manual;
                    this.Location = new Point(layout.X, layout.Y);
                    this.Size = new Size(layout.Width, layout.Height);
                    // State is cast back from the int that SaveLayout wrote.
                    this.WindowState = (FormWindowState)layout.State;
                }
                try
                {
                    // CustomData holds the MarketSettings JSON written by SaveLayout; a null,
                    // empty or malformed string throws, and the catch keeps the defaults.
                    var settings = System.Text.Json.JsonSerializer.Deserialize<MarketSettings>(layout.CustomData);
                    if (settings != null)
                    {
                        // If the stored name does not select an item, SelectedIndex stays -1 and
                        // the fallback below picks the first resource.
                        if (!string.IsNullOrEmpty(settings.LastResource))
                            _cmbResource.SelectedItem = settings.LastResource;
                        // The stored index is range-checked against the two timeframe items before
                        // use.
                        if (settings.LastTimeframeIndex >= 0 && settings.LastTimeframeIndex < _cmbTimeframe.Items.Count)
                            _cmbTimeframe.SelectedIndex = settings.LastTimeframeIndex;
                        if (!string.IsNullOrEmpty(settings.LastChartType))
                            savedType = settings.LastChartType;
                    }
                }
                catch { /* Ignore corrupt data */ }
            }

            // Fallbacks
            if (_cmbResource.SelectedIndex == -1) _cmbResource.SelectedIndex = 0;
            // The fallbacks guarantee both selections, so RefreshChartData cannot return early
            // after load.
            if (_cmbTimeframe.SelectedIndex == -1) _cmbTimeframe.SelectedIndex = 0;

            // --- APPLY CHART TYPE ---
            if (savedType == "Market Depth") _rbMarketDepth.Checked = true;
            else if (savedType == "Whale Pressure") _rbWhalePressure.Checked = true;
            else _rbPriceHistory.Checked = true;

            // Redraws once more with every selection in place, so together with the CheckedChanged
            // refresh above the chart is built twice on load.
            RefreshChartData();
        }
    }
}
