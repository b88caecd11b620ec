/*
 * Builds and runs the main window of a desktop app that manages a list of account processes shown
 * in a grid. The constructor loads settings first, then builds the controls in code and wires the
 * grid and closing events. The Load handler creates the database manager, license monitor and
 * notification service, restores window geometry, fills the grid, and awaits a key check. After
 * that it starts the monitoring, TCP, cron and report services, all built on the same
 * DatabaseManager, and the monitor also gets the grid's binding list. It then purges extracted
 * files when the version changed and starts the timers. Closing flushes two text boxes, saves
 * window geometry and stops the services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;
using MibeFen.Utilities; 
using Timer = System.Windows.Forms.Timer;

namespace MibeFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Service fields stay null until MainForm_Load creates them, so the closing handler checks
        /// each one for null before stopping it.
        /// </summary>
        private DatabaseManager? _dbManager;
        private ProcessMonitorService? _monitorService;
        private LicenseMonitor? _licenseMonitor;
        private TcpRequestListenerService? _tcpListenerService;
        private CronSchedulerService? _cronService;
        private ReportProcessorService? _reportProcessorService;
        private NotificationService? _notificationService;
        /// <summary>
        /// Created in SetupLogicAndEvents and bound as the grid's DataSource. The same instance
        /// goes to the monitor service, AutomationManager and the remote-start callback, so
        /// replacing it would cut them off from the grid.
        /// </summary>
        private BindingList<ProcessEntry> _processEntriesBindingList = null!;
        private IContainer? components;
        
        private string _currentVersionString => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
        /// <summary>
        /// Holds defaults only until the constructor replaces it with the loaded settings.
        /// </summary>
        private AppSettings _currentAppSettings = new AppSettings();

        // --- UI CONTROLS ---
        private TableLayoutPanel _mainTableLayoutPanel = null!;
        private Panel _panelTop = null!;
        private MenuStrip _mainMenuStrip = new MenuStrip();
        private Label _lblClock = new Label();
        private Label _lblTotalAccountsText = new Label();
        private Label _lblTotalAccountsValue = new Label();
        private Label _lblActiveAccountsText = new Label();
        private Label _lblActiveAccountsValue = new Label();
        private CheckBox _chkEnableAutoStart = new CheckBox();
        private PictureBox _pbLogo = new PictureBox(); 

        private Button _btnOpenSettings = new Button();
        private Button _btnOpenProxies = new Button();
        private Button _btnOpenTasks = new Button();
        private Button _btnOpenLogs = new Button();

        private Panel _panelBottom = null!;
        private Label _lblBotfatherUsage = new Label();
        private Label _lblTotalUsage = new Label();
        private Label _lblVersion = new Label();
        private Label _lblLicenseStatus = new Label();

        private Panel _panelLeft = null!;

        private Panel _panelRight = null!;
        private Button _btnPauseAutoStart = new Button();
        private ToolStripMenuItem _tsmiPauseAutoStart = new ToolStripMenuItem();
        private Label lblServerStatus = new Label();
        /// <summary>
        /// Ticks once a second while running, refreshing the pause UI and the clock label.
        /// </summary>
        private Timer _pauseTimer = new Timer();
        /// <summary>
        /// When running, flips the version label's visibility every 600 ms, making it blink.
        /// </summary>
        private Timer _updateBlinkTimer = new Timer();
        private DateTime _lastGlobeUpdate = DateTime.MinValue;
        private Label _lblNewAccountName = new Label();
        private TextBox _txtNewAccountName = new TextBox();
        private Button _btnAddAccount = new Button();
        private Label _lblDefaultExecutablePath = new Label();
        private TextBox _txtDefaultExecutablePath = new TextBox();
        private Button _btnBrowseDefaultExecutable = new Button();
        private Label _lblGlobalArgs = new Label();
        private TextBox _txtGlobalArgs = new TextBox();

        private Panel _dgvContainerPanel = null!;
        private DataGridView dgvProcesses = null!;

        private Timer monitorTimer = null!;
        private ContextMenuStrip cmsAccountActions = null!;
        private ToolStripMenuItem tsmiStartAccount = null!;
        private ToolStripMenuItem tsmiStopAccount = null!;
        private ToolStripMenuItem tsmiEditAccount = null!;
        private ToolStripMenuItem tsmiDeleteAccount = null!;
        private ToolStripMenuItem tsmiToggleKeepAlive = null!;
        private ToolStripMenuItem tsmiToggleProxy = null!;
        private ToolStripMenuItem tsmiToggleAutopilot = null!;
        private ToolStripMenuItem tsmiViewAutopilot = null!;
        private ToolStripMenuItem tsmiViewMonitorCity = null!;
        private ToolStripMenuItem tsmiLoginBrowser = null!;
        private ToolStripMenuItem tsmiRefreshListContextMenu = null!;

        /// <summary>
        /// Starts at -1, which is outside any valid row index.
        /// </summary>
        private int _hoveredRowIndex = -1;
        private TimeSpan _lastBotfatherCpuTime;
        private DateTime _lastBotfatherCheckTime;
        /// <summary>
        /// Sorting starts with no column chosen and an ascending direction.
        /// </summary>
        private DataGridViewColumn? _sortedColumn = null;
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;
        /// <summary>
        /// Both fonts are built from the grid's own font in SetupLogicAndEvents, so the grid must
        /// exist before they are created.
        /// </summary>
        private Font _boldFont = null!;
        private Font _regularFont = null!;
        private string _serverFilter = null!;

        private List<ProcessEntry> _filteredEntries = new List<ProcessEntry>();

        /// <summary>
        /// The order of steps matters. Settings come first so FileLogger has its level and file
        /// switch before anything logs. SetupProgrammaticLayout must run before
        /// SetupLogicAndEvents, which attaches handlers to the dgvProcesses instance created by the
        /// layout step.
        /// </summary>
        public MainForm()
        {
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.DoubleBuffered = true;
            
            // Force double buffering on the whole form to kill the white flash
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Applies the style bits set just above to the live window.
            UpdateStyles();

            // --- INITIALISE LOGGING & SETTINGS EARLY ---
            _currentAppSettings = SettingsManager.Load() ?? new AppSettings();
            // When SettingsManager.Load returns null, these values come from a default
            // AppSettings.
            FileLogger.MinimumLogLevel = _currentAppSettings.LogLevelToStore;
            FileLogger.EnableFileLogging = _currentAppSettings.EnableFileLogging;

            InitializeComponent(); 
            InitializeMainMenuStrip(); 
            SetupProgrammaticLayout(); 
            SetupLogicAndEvents();
        }

        /// <summary>
        /// Builds a black, double-buffered panel. With Fill or Left docking the parent sets the
        /// height, so the height argument only matters for Top and Bottom panels.
        /// </summary>
        private Panel CreatePanel(string name, DockStyle dock, int height)
        {
            var p = new Panel
            {
                Name = name,
                Dock = dock,
                BackColor = Color.Black,
                Height = height
            };
            EnableDoubleBuffering(p);
            return p;
        }

        private void SetupProgrammaticLayout()
        {
            // Two columns in one row: the left column takes whatever width remains, and the right
            // column is fixed at 220 pixels.
            _mainTableLayoutPanel = new TableLayoutPanel
            {
                Name = "mainTableLayoutPanel",
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                ColumnCount = 2,
                RowCount = 1,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };
            EnableDoubleBuffering(_mainTableLayoutPanel);

            _mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));

            _panelTop = CreatePanel("panelTop", DockStyle.Top, 0); 

            _panelBottom = CreatePanel("panelBottom", DockStyle.Bottom, 0); 

            _panelLeft = CreatePanel("panelLeft", DockStyle.Left, 0);

            _panelRight = CreatePanel("panelRight", DockStyle.Fill, 0);
            _panelRight.AutoScroll = true;

            _dgvContainerPanel = CreatePanel("dgvContainerPanel", DockStyle.Fill, 0);
            _dgvContainerPanel.Padding = new Padding(10);

            // Rows can't be added or deleted by the user, but ReadOnly is false, so cells stay
            // editable. Full-row selection with MultiSelect lets several accounts be selected at
            // once.
            dgvProcesses = new DataGridView
            {
                Name = "dgvProcesses",
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false, 
                AllowUserToResizeRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Dock = DockStyle.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, 
                MultiSelect = true,
                ReadOnly = false,
                BackgroundColor = ColorTranslator.FromHtml("#242424"),
                ColumnHeadersVisible = true,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                DefaultCellStyle = {
                    SelectionBackColor = Color.Black,
                    SelectionForeColor = Color.White,
                    BackColor = ColorTranslator.FromHtml("#242424"),
                    ForeColor = Color.White
                }
            };
            EnableDoubleBuffering(dgvProcesses);
            _dgvContainerPanel.Controls.Add(dgvProcesses);

            // Add order drives docking: controls added later are docked first. The top and bottom
            // panels therefore claim their edges, and the grid container, added first, fills the
            // space between them.
            var bottomContainer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            bottomContainer.Controls.Add(_dgvContainerPanel);
            bottomContainer.Controls.Add(_panelTop); 
            bottomContainer.Controls.Add(_panelBottom);

            // The grid stack goes in column 0 (the stretching column) and the right panel in the
            // fixed 220-pixel column 1.
            _mainTableLayoutPanel.Controls.Add(bottomContainer, 0, 0);
            _mainTableLayoutPanel.Controls.Add(_panelRight, 1, 0);
            
            Controls.Add(_mainTableLayoutPanel);

            // Child controls are created only after the panels are in the control tree.
            CreateAndPlaceTopPanelControls();
            CreateAndPlaceRightPanelControls();
            CreateAndPlaceBottomPanelControls();

            // A click on the background of any of these five panels goes to BackgroundPanel_Click.
            var allPanels = new List<Panel> { _panelTop, _panelBottom, _panelLeft, _panelRight, _dgvContainerPanel };
            foreach (var panel in allPanels)
            {
                panel.Click += BackgroundPanel_Click;
            }
        }

        private void SetupLogicAndEvents()
        {
            // Creates a container when none exists, so the Timer(IContainer) constructor below can
            // add monitorTimer to it.
            if (components == null) { components = new System.ComponentModel.Container(); }
            _processEntriesBindingList = new BindingList<ProcessEntry>(); 
            // Binding happens before the handlers are attached, so the grid already has its
            // columns from ProcessEntry when formatting and painting events start.
            dgvProcesses.DataSource = _processEntriesBindingList;
            
            monitorTimer = new Timer(components);

            dgvProcesses.CellFormatting += DgvProcesses_CellFormatting;
            dgvProcesses.DataError += DgvProcesses_DataError;
            dgvProcesses.CellMouseEnter += DgvProcesses_CellMouseEnter;
            dgvProcesses.CellMouseLeave += DgvProcesses_CellMouseLeave;
            dgvProcesses.CellDoubleClick += DgvProcesses_CellDoubleClick;
            dgvProcesses.MouseDown += DgvProcesses_MouseDown;
            dgvProcesses.ColumnHeaderMouseClick += DgvProcesses_ColumnHeaderMouseClick;
            dgvProcesses.KeyDown += DgvProcesses_KeyDown;
            dgvProcesses.KeyPress += DgvProcesses_KeyPress;
            dgvProcesses.CurrentCellDirtyStateChanged += DgvProcesses_CurrentCellDirtyStateChanged;
            dgvProcesses.CellValuePushed += DgvProcesses_CellValuePushed;
            dgvProcesses.CellClick += DgvProcesses_CellClick;
            // Regular and bold variants share the grid font's family and size, so styled cells
            // match the rest of the grid.
            _regularFont = new Font(dgvProcesses.Font, FontStyle.Regular);
            _boldFont = new Font(dgvProcesses.Font, FontStyle.Bold);
            dgvProcesses.CellPainting += DgvProcesses_CellPainting;
            
            // Removing first keeps the handler attached once if this method runs again. Removing a
            // handler that isn't attached does nothing.
            FormClosing -= MainForm_FormClosing; 
            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Startup runs in a strict order. Database and license come first, then window geometry
        /// and grid. The key check is awaited before the background services start. Layout stays
        /// suspended across the await, and the finally block resumes it even when startup throws.
        /// Being async void, it completes the synchronous part before the form is shown, and it
        /// resumes on the UI thread after the await.
        /// </summary>
        private async void MainForm_Load(object? sender, EventArgs e)
        {
            var sw = Stopwatch.StartNew();
            // Temporary title, replaced in full once the grid is populated.
            this.Text = "The NEAT Botfather (Initializing...)";
            this.SuspendLayout();

            // Detect Administrator Mode
            if (TaskSchedulerService.IsRunningAsAdmin())
            {
                this.Text += " [🛡️ Administrator]";
            }

            // With --silent the window starts minimized and hidden from the taskbar.
            // RestoreWindowState below keeps it minimized.
            bool isSilentLaunch = Environment.GetCommandLineArgs().Contains("--silent");
            if (isSilentLaunch)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                FileLogger.Log("[System] Botfather started silently via Watchdog task.");
            }

            try
            {
                _dbManager = new DatabaseManager();
                // Routes database log messages through this form's Log method, keeping one log
                // stream.
                _dbManager.OnLog = (level, msg, cat, ex) => Log(level, msg, cat, ex);

                Log(LogLevel.Info, $"[Benchmark] JSON & DB Loaded: {sw.ElapsedMilliseconds}ms", "Startup");

                _notificationService = new NotificationService(_dbManager);

                _licenseMonitor = new LicenseMonitor(_currentAppSettings, Log);
                _licenseMonitor.Start();

                // Uses the settings loaded in the constructor. It runs before the grid is filled,
                // so the window takes its final size first.
                RestoreWindowState(); 
                
                SetupGridVisuals();
                SetupContextMenuProgrammaticallyIfNeeded(); 
                PopulateInitialProcessListFromDb(); 
                
                UpdateUIFromSettings(); 
                BuildViewDataMenus(_mainMenuStrip);
                UpdateAutopilotColumnVisibility();
                // Rebuilds the whole title instead of editing it, which drops "(Initializing...)"
                // and re-adds the admin marker.
                this.Text = TaskSchedulerService.IsRunningAsAdmin() 
                        ? "The NEAT Botfather [🛡️ Administrator]" 
                        : "The NEAT Botfather";
                
                Log(LogLevel.Info, $"[Benchmark] UI & Grid Populated: {sw.ElapsedMilliseconds}ms", "Startup");

                await PerformStartupKeyCheck(); 

                if (_dbManager != null)
                {
                    _monitorService = new ProcessMonitorService(_dbManager, _processEntriesBindingList, _currentAppSettings, Log);
                    AutomationManager.Register(_monitorService, _processEntriesBindingList);
                    _pokeQueueProcessor = new PokeQueueProcessor(_dbManager, _processEntriesBindingList, _monitorService, Log);
                    Log(LogLevel.Info, $"[Benchmark] Monitor Service Initialized: {sw.ElapsedMilliseconds}ms", "Startup");

                    // The listener calls back with a server and email. Unknown accounts are
                    // ignored. Invoke runs the launch synchronously on the UI thread and blocks
                    // the calling thread until it finishes.
                    _tcpListenerService = new TcpRequestListenerService(_dbManager, _currentAppSettings, Log, (server, email) => {
                        var target = _dbManager.GetAccount(server, email);
                        if (target != null && _monitorService != null) {
                            this.Invoke(new MethodInvoker(() => {
                                Log(LogLevel.Info, $"Remote Start triggered for {email} on {server} via Dashboard.", "API");
                                // The list's own entry, so the monitor sees its launch and proxy use; the stored row when the list lacks it.
                                _monitorService.LaunchProcess(_processEntriesBindingList.FirstOrDefault(x => x.Id == target.Id) ?? target, null, requestFocus: true);
                            }));
                        }
                    });
                    _tcpListenerService.Start();
                    Log(LogLevel.Info, $"[Benchmark] TCP Service Started: {sw.ElapsedMilliseconds}ms", "Startup");

                    _cronService = new CronSchedulerService(_dbManager, Log);
                    _cronService.Start();

                    _reportProcessorService = new ReportProcessorService(_dbManager, Log);
                    _reportProcessorService.Start();

                    if (_currentAppSettings.AlwaysUseLatestAutopilot)
                    {
                        try 
                        {
                            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
                            
                            if (_currentAppSettings.LastExtractedVersion != currentVersion)
                            {
                                Log(LogLevel.Info, $"[Startup] Version {currentVersion} detected (Previous: {_currentAppSettings.LastExtractedVersion}). Purging legacy scripts...", "Startup");

                                // Without a Scripts folder the script and cache purge is skipped,
                                // but the web pages below are still purged.
                                if (Directory.Exists(AppPaths.Scripts))
                                {
                                    // Matches every file in Scripts whose name starts with
                                    // "autopilot", with any extension.
                                    string[] oldFiles = Directory.GetFiles(AppPaths.Scripts, "autopilot*.*");
                                    int deletedCount = 0;
                                    foreach (var file in oldFiles) 
                                    {
                                        File.Delete(file);
                                        deletedCount++;
                                    }
                                    
                                    if (deletedCount > 0)
                                    {
                                        Log(LogLevel.Info, $"[Startup] Purged {deletedCount} old Autopilot files to force fresh extraction.", "Startup");
                                    }
                                    
                                    // Each file is deleted only if present, so missing names are
                                    // silently skipped.
                                    string[] cacheFiles = { "updateState.txt", "updatePrestige.txt", "updateMarket.txt", "updateTile.txt", "updateMapRadius.txt", "marketBuy.txt", "marketSell.txt", "marketEmergencyBuy.txt", "marketEmergencySell.txt" };
                                    foreach (var cacheName in cacheFiles)
                                    {
                                        string cachePath = Path.Combine(AppPaths.Scripts, cacheName);
                                        if (File.Exists(cachePath))
                                        {
                                            File.Delete(cachePath);
                                            Log(LogLevel.Info, $"[Startup] Purged old {cacheName} to force fresh extraction.", "Startup");
                                        }
                                    }
                                }
                                
                                // Web pages live in a Web folder under AppPaths.Base, and each
                                // listed page is deleted only if present.
                                string webFolder = Path.Combine(AppPaths.Base, "Web");
                                string[] uiFiles = { 
                                    "dashboard.html", "settings.html", "proxies.html", "account.html", "welcome.html", 
                                    "cron.html", "map.html", "logs.html", "c2.html", "dispatcher.html",
                                    "scouts.html", "battles.html", "market.html", "reports.html", "heroes.html"
                                };
                                foreach (var uiName in uiFiles) {
                                    string uiPath = Path.Combine(webFolder, uiName);
                                    if (File.Exists(uiPath)) {
                                        File.Delete(uiPath);
                                        Log(LogLevel.Info, $"[Startup] Purged old {uiName} to force fresh UI extraction.", "Startup");
                                    }
                                }

                                // Saving the version only after every delete succeeded is what
                                // makes a failed purge retry on the next launch.
                                _currentAppSettings.LastExtractedVersion = currentVersion;
                                SettingsManager.Save(_currentAppSettings);
                            }
                            else
                            {
                                Log(LogLevel.Debug, $"[Startup] Settings JSON version matches current EXE ({currentVersion}). Skipping purge.", "Startup");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(LogLevel.Error, $"[Startup] Failed to purge old files: {ex.Message}", "Startup", ex);
                        }
                    }
                }

                // ASYNC REFRESH: Grid populates immediately, then PID matching happens in background
                if (_monitorService != null)
                {
                    // The first monitoring cycle runs on the thread pool. The continuation is
                    // scheduled on the UI context captured here, and it runs even if the cycle
                    // faulted, since no continuation options are given. The handle and dispose
                    // check skips the refresh if the form has already closed.
                    _ = Task.Run(() => _monitorService.PerformMonitoringCycle()).ContinueWith(t => {
                        if (this.IsHandleCreated && !this.IsDisposed) {
                            this.Invoke(new MethodInvoker(() => RefreshDbSync()));
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }

                // The Tick handler checks the label first, so a tick during teardown doesn't touch
                // a disposed control.
                _updateBlinkTimer.Interval = 600;
                _updateBlinkTimer.Tick += (s, ev) => { if (_lblVersion != null && !_lblVersion.IsDisposed) _lblVersion.Visible = !_lblVersion.Visible; };

                _pauseTimer.Interval = 1000;

                // The interval is given in milliseconds, with a floor of one second. For example,
                // 30 gives 30000, while 0 or a negative value gives 1000.
                monitorTimer.Interval = Math.Max(1000, _currentAppSettings.MonitoringIntervalSeconds * 1000);
                monitorTimer.Tick += MonitorTimer_Tick;
                monitorTimer.Start();

                _pauseTimer.Interval = 1000;
                // One tick both refreshes the pause state display and updates the clock label.
                _pauseTimer.Tick += (s, ev) => { 
                    UpdatePauseUI(); 
                    if (_lblClock != null && !_lblClock.IsDisposed) {
                        // The clock always shows Central time whatever the machine's zone, in
                        // 24-hour format. The zone is looked up on every tick (its IANA ID on Unix).
                        var cst = TimeZoneInfo.FindSystemTimeZoneById(Environment.OSVersion.Platform == PlatformID.Unix ? "America/Chicago" : "Central Standard Time");
                        var cstTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, cst);
                        _lblClock.Text = cstTime.ToString("HH:mm:ss");
                    }
                };
                _pauseTimer.Start();

                // These steps run off the UI thread alongside the remaining startup. Their
                // exceptions surface in the discarded task, not in the surrounding catch.
                _ = Task.Run(async () => {
                    ApplyTaskbarFlashingState(_currentAppSettings.DisableTaskbarFlashing);
                    ApplyRunAtStartupState(_currentAppSettings.StartWithWindows);
                    FileLogger.CleanOldLogs(30);
                    ApplyCompatibilityToAllBots(showMessage: false);
                    await CheckForUpdatesAsync(silentIfUpToDate: true);
                });

                // The total includes the time spent awaiting the startup key check.
                sw.Stop();
                Log(LogLevel.Info, $"[Benchmark] Startup Complete. Total Time: {sw.ElapsedMilliseconds}ms", "Startup");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "CRITICAL INIT ERROR", "MainForm", ex);
                MessageBox.Show($"Initialization Error: {ex.Message}", "Error");
            }
            finally 
            { 
                this.ResumeLayout(true); 
            }
        }

        /// <summary>
        /// The two Leave handlers are called directly, so text typed into the path and arguments
        /// boxes gets the same handling as when focus leaves them, even if focus never moved.
        /// Closing is never cancelled here. Geometry is saved before the services are stopped.
        /// </summary>
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            TxtDefaultExecutablePath_Leave(null, EventArgs.Empty); 
            TxtGlobalArgs_Leave(null, EventArgs.Empty);

            SaveWindowState();
            if (_monitorService != null) _monitorService.StopHttpListener(); 
            _tcpListenerService?.Stop();
            if (_reportProcessorService != null) _reportProcessorService.Stop();
            _licenseMonitor?.Stop();
            _licenseMonitor?.Dispose();
            _cronService?.Stop();
            _cronService?.Dispose();
            _updateBlinkTimer?.Stop();
            _updateBlinkTimer?.Dispose();
        }

        /// <summary>
        /// Reloads settings from disk and changes only the window fields before saving, so the
        /// stored file keeps its other values. The in-memory _currentAppSettings is not updated.
        /// </summary>
        private void SaveWindowState()
        {
            var settings = SettingsManager.Load() ?? new AppSettings();
            if (WindowState == FormWindowState.Normal)
            {
                settings.WindowX = this.Location.X;
                settings.WindowY = this.Location.Y;
                settings.WindowWidth = this.Size.Width;
                settings.WindowHeight = this.Size.Height;
                settings.IsMaximized = false;
            }
            else
            {
                // When minimized or maximized, RestoreBounds holds the normal-state bounds, so
                // reopening gets a usable size. A minimized window is saved with IsMaximized
                // false.
                settings.WindowX = this.RestoreBounds.X;
                settings.WindowY = this.RestoreBounds.Y;
                settings.WindowWidth = this.RestoreBounds.Width;
                settings.WindowHeight = this.RestoreBounds.Height;
                settings.IsMaximized = (WindowState == FormWindowState.Maximized);
            }
            SettingsManager.Save(settings);
        }

        /// <summary>
        /// X or Y equal to -1 means no saved position. A saved rectangle is applied only if it
        /// overlaps some screen's working area. Example: a window saved at X=3000 on a
        /// now-disconnected second monitor, with a single 1920-wide screen left, doesn't overlap,
        /// so default placement is used.
        /// </summary>
        private void RestoreWindowState()
        {
            Log(LogLevel.Debug, $"[WindowLogic] Restore Requested. Loaded JSON Values -> " +
                                  $"X:{_currentAppSettings.WindowX}, Y:{_currentAppSettings.WindowY}, " +
                                  $"W:{_currentAppSettings.WindowWidth}, H:{_currentAppSettings.WindowHeight}, " +
                                  $"Max:{_currentAppSettings.IsMaximized}", "MainForm");

            if (_currentAppSettings.WindowX != -1 && _currentAppSettings.WindowY != -1)
            {
                bool onScreen = IsOnScreen(_currentAppSettings.WindowX, _currentAppSettings.WindowY, 
                                           _currentAppSettings.WindowWidth, _currentAppSettings.WindowHeight);
                
                Log(LogLevel.Debug, $"[WindowLogic] IsOnScreen Check Result: {onScreen}", "MainForm");

                if (onScreen)
                {
                    // Manual start position is needed, or the Location set next would be ignored
                    // when the form is first shown.
                    this.StartPosition = FormStartPosition.Manual;
                    this.Location = new Point(_currentAppSettings.WindowX, _currentAppSettings.WindowY);
                    this.Size = new Size(_currentAppSettings.WindowWidth, _currentAppSettings.WindowHeight);
                    // Maximize is skipped for a minimized window, so a silent launch stays
                    // minimized.
                    if (_currentAppSettings.IsMaximized && this.WindowState != FormWindowState.Minimized) this.WindowState = FormWindowState.Maximized;
                    Log(LogLevel.Info, $"[WindowLogic] Window geometry restored successfully.", "MainForm");
                }
                else
                {
                    Log(LogLevel.Warning, $"[WindowLogic] Saved position deemed OFF-SCREEN. Using Windows default.", "MainForm");
                }
            }
            else
            {
                Log(LogLevel.Warning, $"[WindowLogic] No valid saved position found (Values are -1). Skipping restore.", "MainForm");
            }
        }

        private bool IsOnScreen(int x, int y, int w, int h)
        {
            foreach (var screen in Screen.AllScreens)
            {
                // IntersectsWith counts any overlap, so a window with only a sliver on a screen
                // still counts as on screen.
                if (screen.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h))) return true;
            }
            return false;
        }

        /// <summary>
        /// Copies settings into the input fields and menu check states. Menu items are found by
        /// name, and any that can't be found are skipped.
        /// </summary>
        private void UpdateUIFromSettings()
        {
            _txtDefaultExecutablePath.Text = _currentAppSettings.DefaultExecutablePath;
            _txtGlobalArgs.Text = _currentAppSettings.GlobalAdditionalArguments;
            // The handler is detached while Checked is set, so loading the value doesn't run
            // ChkEnableAutoStart_CheckedChanged as if the user had toggled it.
            _chkEnableAutoStart.CheckedChanged -= ChkEnableAutoStart_CheckedChanged;
            _chkEnableAutoStart.Checked = _currentAppSettings.EnableAutoStart;
            _chkEnableAutoStart.CheckedChanged += ChkEnableAutoStart_CheckedChanged;

            // Passing true makes Find search nested drop-down items as well as the top-level menu
            // entries.
            var miStartup = _mainMenuStrip.Items.Find("tsmiStartWithWindows", true).FirstOrDefault() as ToolStripMenuItem;
            if (miStartup != null) miStartup.Checked = _currentAppSettings.StartWithWindows;
            var miKeepAlive = _mainMenuStrip.Items.Find("tsmiKeepAlive", true).FirstOrDefault() as ToolStripMenuItem;
            if (miKeepAlive != null) miKeepAlive.Checked = _currentAppSettings.EnableKeepAliveTask;
            var miReboot = _mainMenuStrip.Items.Find("tsmiDailyReboot", true).FirstOrDefault() as ToolStripMenuItem;
            if (miReboot != null) {
                miReboot.Checked = _currentAppSettings.EnableDailyReboot;
                // The item text is rebuilt every time so it shows the currently configured reboot
                // time.
                miReboot.Text = $"🔄 Enable Daily PC Reboot ({_currentAppSettings.DailyRebootTime})";
            }
            var miFlashing = _mainMenuStrip.Items.Find("tsmiDisableFlashing", true).FirstOrDefault() as ToolStripMenuItem;
            if (miFlashing != null) miFlashing.Checked = _currentAppSettings.DisableTaskbarFlashing;
            var miBeta = _mainMenuStrip.Items.Find("tsmiBetaUpdates", true).FirstOrDefault() as ToolStripMenuItem;
            if (miBeta != null) miBeta.Checked = _currentAppSettings.EnableBetaUpdates;
            var miAlwaysLatest = _mainMenuStrip.Items.Find("tsmiAlwaysUseLatestAutopilot", true).FirstOrDefault() as ToolStripMenuItem;
            if (miAlwaysLatest != null) miAlwaysLatest.Checked = _currentAppSettings.AlwaysUseLatestAutopilot;
            var miAutoAdd = _mainMenuStrip.Items.Find("tsmiAutoAdd", true).FirstOrDefault() as ToolStripMenuItem;
            if (miAutoAdd != null) miAutoAdd.Checked = _currentAppSettings.EnableAutoAddAccounts;
        }
    }
}
