using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    public class SettingsForm : Form
    {
        #region Fields
        private readonly AppSettings _currentAppSettings;
        private readonly DatabaseManager _dbManager;
        private readonly ProcessMonitorService _processMonitor;
        private TableLayoutPanel _mainSettingsTableLayout = default!;
        private Panel _leftContentPanel = default!;
        private PictureBox _pictureBoxRenreLin = default!;
        private Panel _settingsInputControlsPanel = default!;
        private Label _lblDefaultExecPath = new Label();
        private TextBox _txtDefaultExecPath = new TextBox();
        private Button _btnBrowseDefaultExec = new Button();
        private Label _lblGlobalArgs = new Label();
        private TextBox _txtGlobalArgs = new TextBox();
        private Label _lblNeatoKey = new Label();
        private TextBox _txtNeatoKey = new TextBox();
        private CheckBox _chkEnableFileLogging = new CheckBox();
        private Label _lblLogLevel = new Label();
        private ComboBox _cmbLogLevel = new ComboBox();
        private Label _lblMonitoringInterval = new Label();
        private NumericUpDown _numMonitoringInterval = new NumericUpDown();
        private CheckBox _chkEnableAutoStart = new CheckBox();
        private CheckBox _chkEnableAutoStop = new CheckBox();
        private Label _lblAutoStopMinutes = new Label();
        private NumericUpDown _numAutoStopMinutes = new NumericUpDown();
        private Label _lblLaunchDelay = new Label();
        private NumericUpDown _numLaunchDelay = new NumericUpDown();
        private Label _lblProcessCooldown = new Label();
        private NumericUpDown _numProcessCooldown = new NumericUpDown();
        private Label _lblProxyCooldown = new Label();
        private NumericUpDown _numProxyCooldown = new NumericUpDown();
        // Daily Reboot
        private Label _lblDailyRebootTime = new Label();
        private DateTimePicker _dtpRebootTime = new DarkDateTimePicker();
        private CheckBox _chkEnableDailyReboot = new CheckBox();
        private Label _lblRescueResolution = new Label();
        private ComboBox _cmbRescueResolution = new ComboBox();
        private Button _btnSave = new Button();
        private Button _btnCancel = new Button();
        private Button _btnImportFromDirector = new Button();
        private PictureBox _pbSpinner = new PictureBox();
        private Button _btnProxySettings = new Button();
        private IContainer components = null!;
        #endregion
        public SettingsForm(AppSettings appSettings, DatabaseManager dbManager, ProcessMonitorService processMonitor)
        {
            // This creates the components container before anything else in the constructor runs.
            InitializeComponent();

            _currentAppSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
            _processMonitor = processMonitor ?? throw new ArgumentNullException(nameof(processMonitor));

            this.Text = "Application Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = System.Drawing.Color.Black;
            // The 1024x768 client area gives a 512-pixel logo column, which matches the 512x768
            // placeholder, and leaves the rest for the inputs.
            this.ClientSize = new System.Drawing.Size(1024, 768);
            this.AutoScroll = false;

            // --- Main Layout ---
            _mainSettingsTableLayout = new TableLayoutPanel { Name = "mainSettingsTableLayout", Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Black };
            _leftContentPanel = new Panel { Name = "panelLeftSideImage", Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(20, 20, 20) };
            _pictureBoxRenreLin = new PictureBox { Name = "pbSettingsLogo", SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent };
            _settingsInputControlsPanel = new Panel { Name = "settingsInputControlsPanel", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(15) };

            // --- Spinner Setup ---
            try
            {
                var gifPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "spinner.gif");
                if (File.Exists(gifPath))
                {
                    _pbSpinner.Image = Image.FromFile(gifPath);
                    _pbSpinner.SizeMode = PictureBoxSizeMode.AutoSize;
                }
                else
                {
                    // Fallback in case the gif is missing
                    Log(LogLevel.Warning, $"Spinner GIF not found at: {gifPath}");
                    _pbSpinner.Size = new Size(50, 50);
                    _pbSpinner.BackColor = Color.LightGray; // Visual debug
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Failed to load spinner GIF: {ex.Message}", nameof(SettingsForm), ex);
                _pbSpinner.Size = new Size(50, 50);
                _pbSpinner.BackColor = Color.Red; // Visual debug
            }
            // The spinner stays hidden until an operation shows it.
            _pbSpinner.Visible = false;

            // Add it to the panel
            _settingsInputControlsPanel.Controls.Add(_pbSpinner);

            // Controls and combo items must exist before LoadSettingsData selects values in them.
            ConfigureAndPlaceControls();
            LoadSettingsData();

            // A TextBox leaves AcceptsReturn false by default, so Enter even in the multiline
            // arguments box presses Save.
            this.AcceptButton = _btnSave;
            // Escape presses Cancel.
            this.CancelButton = _btnCancel;
        }

        private void ConfigureAndPlaceControls()
        {
            int panelSideMargin = 15;
            int yIncrement = 55;
            int labelXPosition = panelSideMargin;
            int scrollbarSafeWidth = 30;

            // Until layout runs the panel can be narrower than the form. Any width under 300 is
            // replaced by 460.
            int controlWidth = this._settingsInputControlsPanel.ClientSize.Width - (panelSideMargin * 2) - scrollbarSafeWidth;
            if (controlWidth < 300) controlWidth = 460;

            int controlXPosition = labelXPosition + 160;
            // With the fallback width of 460, input controls start at x = 175 and may be 460 - 175
            // = 285 pixels wide.
            int inputControlWidth = controlWidth - controlXPosition;

            int numericWidth = 170;
            int smallNumWidth = 120;

            // Two buttons of this width plus the 10-pixel gap fill one row, e.g. 225 + 10 + 225 =
            // 460.
            int halfWidth = (controlWidth / 2) - 5;
            int buttonHeight = 35;
            int currentY = panelSideMargin;
            int tabIndex = 0;
            System.Drawing.Font labelFont = new System.Drawing.Font(this.Font ?? System.Drawing.SystemFonts.DefaultFont, FontStyle.Bold);

            _mainSettingsTableLayout.SuspendLayout();
            _mainSettingsTableLayout.Controls.Clear();
            _mainSettingsTableLayout.ColumnStyles.Clear();
            _mainSettingsTableLayout.RowStyles.Clear();

            _mainSettingsTableLayout.ColumnCount = 2;
            _mainSettingsTableLayout.RowCount = 1;
            _mainSettingsTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 512F));
            _mainSettingsTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _mainSettingsTableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "MibeFen.png");
            if (File.Exists(logoPath))
            {
                try { _pictureBoxRenreLin.Image = Image.FromFile(logoPath); }
                catch { LoadPlaceholderImage(_pictureBoxRenreLin, 512, 768, "Logo Err"); }
            }
            else
            {
                LoadPlaceholderImage(_pictureBoxRenreLin, 512, 768, "Logo Missing");
            }
            _leftContentPanel.Controls.Add(_pictureBoxRenreLin);
            _mainSettingsTableLayout.Controls.Add(_leftContentPanel, 0, 0);
            _mainSettingsTableLayout.Controls.Add(_settingsInputControlsPanel, 1, 0);
            _settingsInputControlsPanel.Controls.Clear();

            // --- Import Buttons ---
            _btnImportFromDirector.Text = "📥 Import From Director";
            _btnImportFromDirector.Size = new System.Drawing.Size(halfWidth, buttonHeight);
            _btnImportFromDirector.Location = new Point(panelSideMargin, currentY);
            _btnImportFromDirector.TabIndex = tabIndex++;
            // Removing before adding keeps a single handler if this layout method ever runs again.
            _btnImportFromDirector.Click -= BtnImportFromDirector_Click;
            _btnImportFromDirector.Click += BtnImportFromDirector_Click;
            StyleButton(_btnImportFromDirector);
            _settingsInputControlsPanel.Controls.Add(_btnImportFromDirector);

            // --- Proxy Settings Button ---
            _btnProxySettings.Text = "🌐 Proxy Settings";
            _btnProxySettings.Size = new System.Drawing.Size(halfWidth, buttonHeight);
            _btnProxySettings.Location = new Point(panelSideMargin + halfWidth + 10, currentY);
            _btnProxySettings.TabIndex = tabIndex++;
            _btnProxySettings.Click -= BtnProxySettings_Click;
            _btnProxySettings.Click += BtnProxySettings_Click;
            StyleButton(_btnProxySettings);
            _settingsInputControlsPanel.Controls.Add(_btnProxySettings);

            currentY += buttonHeight + 10; // Move to next row

            // Auto-Discovery of running bots
            Button btnAutoDetectRam = new Button
            {
                Text = "⚡ Auto-Detect (RAM)",
                Size = new System.Drawing.Size(halfWidth, buttonHeight),
                Location = new Point(panelSideMargin, currentY),
                TabIndex = tabIndex++,
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand,
                Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold)
            };
            btnAutoDetectRam.FlatAppearance.BorderSize = 0;
            btnAutoDetectRam.Click += (s, e) =>
            {
                if (MessageBox.Show("Scan running bots to auto-detect Accounts, Proxies, NEATO Key, and Default Exe?",
                    "Auto-Discovery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    this.Cursor = Cursors.WaitCursor;

                    // 1. Run the Full Auto Discovery
                    string result = _processMonitor.PerformFullAutoDiscovery();

                    // 2. Refresh UI Fields with newly discovered data
                    // (The service has already updated _currentAppSettings, so we just read them back)

                    // Update NEATO Key
                    _txtNeatoKey.Text = _currentAppSettings.NEATOKey;

                    // Update Default Exe (applies to new accounts)
                    _txtDefaultExecPath.Text = _currentAppSettings.DefaultExecutablePath;

                    this.Cursor = Cursors.Default;

                    // 3. Show Results
                    MessageBox.Show(result, "Discovery Results", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            _settingsInputControlsPanel.Controls.Add(btnAutoDetectRam);

            // Open Data Folder Button
            Button btnOpenData = new Button
            {
                Text = "📂 Open Data Folder",
                Size = new System.Drawing.Size(halfWidth, buttonHeight),
                Location = new Point(panelSideMargin + halfWidth + 10, currentY),
                TabIndex = tabIndex++
            };
            btnOpenData.Click += (s, e) => OpenDataFolder();
            StyleButton(btnOpenData);
            _settingsInputControlsPanel.Controls.Add(btnOpenData);

            currentY += buttonHeight + 30;

            // --- Default Bot Executable ---
            _lblDefaultExecPath.Text = "Default NEATbot Path:";
            StyleLabel(_lblDefaultExecPath, labelFont);
            _btnBrowseDefaultExec.Text = "Browse";
            _btnBrowseDefaultExec.Size = new System.Drawing.Size(75, 27);
            StyleButton(_btnBrowseDefaultExec);
            _btnBrowseDefaultExec.TabIndex = tabIndex++;
            _btnBrowseDefaultExec.Click -= BtnBrowseDefaultExec_Click;
            _btnBrowseDefaultExec.Click += BtnBrowseDefaultExec_Click;
            _txtDefaultExecPath.Width = inputControlWidth - _btnBrowseDefaultExec.Width - 10;
            _txtDefaultExecPath.TabIndex = tabIndex++;
            PlaceControlPairWithButton(_lblDefaultExecPath, _txtDefaultExecPath, _btnBrowseDefaultExec, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            // --- Global Args ---
            _lblGlobalArgs.Text = "Global Additional Args:";
            StyleLabel(_lblGlobalArgs, labelFont);
            _txtGlobalArgs.Width = inputControlWidth;
            _txtGlobalArgs.Height = 50;
            _txtGlobalArgs.Multiline = true;
            _txtGlobalArgs.TabIndex = tabIndex++;
            PlaceControlPair(_lblGlobalArgs, _txtGlobalArgs, panelSideMargin, controlXPosition, ref currentY, _txtGlobalArgs.Height + 15, _settingsInputControlsPanel);

            // --- NEATOKey ---
            _lblNeatoKey.Text = "NEATOKey:";
            StyleLabel(_lblNeatoKey, labelFont);

            Button btnCheckKey = new Button { Text = "Check", Size = new System.Drawing.Size(75, 27), TabIndex = tabIndex++ };
            StyleButton(btnCheckKey);
            btnCheckKey.Click += async (s, e) => await CheckNeatoKey(_txtNeatoKey.Text);

            _txtNeatoKey.Width = inputControlWidth - btnCheckKey.Width - 10;
            _txtNeatoKey.TabIndex = tabIndex++;

            // The 3-pixel drop lines the label text up with the text box, and the button sits 1
            // pixel higher to match its border.
            _lblNeatoKey.Location = new System.Drawing.Point(panelSideMargin, currentY + 3);
            _txtNeatoKey.Location = new System.Drawing.Point(controlXPosition, currentY);
            btnCheckKey.Location = new System.Drawing.Point(_txtNeatoKey.Right + 5, currentY - 1);

            _settingsInputControlsPanel.Controls.Add(_lblNeatoKey);
            _settingsInputControlsPanel.Controls.Add(_txtNeatoKey);
            _settingsInputControlsPanel.Controls.Add(btnCheckKey);

            currentY += yIncrement;

            // --- Standard Numeric Controls ---
            _lblMonitoringInterval.Text = "Monitoring Interval (s):";
            StyleLabel(_lblMonitoringInterval, labelFont);
            _numMonitoringInterval.Width = smallNumWidth;
            PlaceControlPair(_lblMonitoringInterval, _numMonitoringInterval, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            _lblLaunchDelay.Text = "Launch Delay (ms):";
            StyleLabel(_lblLaunchDelay, labelFont);
            _numLaunchDelay.Width = smallNumWidth;
            _numLaunchDelay.Maximum = 60000; // milliseconds: the default 0-100 range cut the 1000 ms default to 100
            PlaceControlPair(_lblLaunchDelay, _numLaunchDelay, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            _lblProcessCooldown.Text = "Account Cooldown (s):";
            StyleLabel(_lblProcessCooldown, labelFont);
            _numProcessCooldown.Width = smallNumWidth;
            PlaceControlPair(_lblProcessCooldown, _numProcessCooldown, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            _lblProxyCooldown.Text = "Proxy:Server Cooldown (s):";
            StyleLabel(_lblProxyCooldown, labelFont);
            _numProxyCooldown.Width = smallNumWidth;
            PlaceControlPair(_lblProxyCooldown, _numProxyCooldown, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            // 2. Resolution Combo
            _lblRescueResolution.Text = "Rescue Resolution:";
            StyleLabel(_lblRescueResolution, labelFont);
            _cmbRescueResolution.Width = numericWidth;
            _cmbRescueResolution.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbRescueResolution.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            _cmbRescueResolution.ForeColor = System.Drawing.Color.White;
            _cmbRescueResolution.FlatStyle = FlatStyle.Flat;
            _cmbRescueResolution.Items.Clear();
            _cmbRescueResolution.Items.AddRange(new object[] { "800x600", "1024x768", "1280x720", "1600x900", "1920x1080" });
            PlaceControlPair(_lblRescueResolution, _cmbRescueResolution, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);


            // --- Log Level ---
            _lblLogLevel.Text = "Log Level to Store:";
            StyleLabel(_lblLogLevel, labelFont);
            _cmbLogLevel.Width = numericWidth;
            _cmbLogLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbLogLevel.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            _cmbLogLevel.ForeColor = System.Drawing.Color.White;
            _cmbLogLevel.FlatStyle = FlatStyle.Flat;
            PlaceControlPair(_lblLogLevel, _cmbLogLevel, panelSideMargin, controlXPosition, ref currentY, yIncrement, _settingsInputControlsPanel);

            // --- Checkboxes ---
            currentY += 10;

            _chkEnableFileLogging.Text = "Enable File Logging";
            StyleCheckBox(_chkEnableFileLogging, labelFont);
            PlaceControl(_chkEnableFileLogging, panelSideMargin + 5, ref currentY, 30, _settingsInputControlsPanel);

            _chkEnableAutoStart.Text = "Enable Automatic Account Starting";
            StyleCheckBox(_chkEnableAutoStart, labelFont);
            PlaceControl(_chkEnableAutoStart, panelSideMargin + 5, ref currentY, 30, _settingsInputControlsPanel);

            _chkEnableAutoStop.Text = "Enable Auto Stop (Kill non-Keep Alive accounts)";
            StyleCheckBox(_chkEnableAutoStop, labelFont);
            _chkEnableAutoStop.Checked = _currentAppSettings.EnableAutoStop;
            PlaceControl(_chkEnableAutoStop, panelSideMargin + 5, ref currentY, 25, _settingsInputControlsPanel);

            _lblAutoStopMinutes.Text = "Auto stop after (minutes):";
            StyleLabel(_lblAutoStopMinutes, labelFont);

            _numAutoStopMinutes.Width = 60;
            // Minimum and Maximum are set before Value. With the default 0–100 range still in
            // place, a stored value such as 120 would throw.
            _numAutoStopMinutes.Minimum = 1;
            _numAutoStopMinutes.Maximum = 1440;
            _numAutoStopMinutes.Value = _currentAppSettings.AutoStopMinutes > 0 ? _currentAppSettings.AutoStopMinutes : 30;

            // Apply state now and on future changes
            _numAutoStopMinutes.Enabled = _chkEnableAutoStop.Checked;
            _chkEnableAutoStop.CheckedChanged += (s, e) => _numAutoStopMinutes.Enabled = _chkEnableAutoStop.Checked;

            // Label first, then the number box right of the label's measured width
            _lblAutoStopMinutes.Location = new System.Drawing.Point(panelSideMargin + 25, currentY + (_numAutoStopMinutes.Height - _lblAutoStopMinutes.Height) / 2);
            _settingsInputControlsPanel.Controls.Add(_lblAutoStopMinutes);

            // PreferredSize gives the AutoSize label's text width before layout has resized it.
            // The number box therefore starts right after the label text.
            _numAutoStopMinutes.Location = new System.Drawing.Point(panelSideMargin + 25 + _lblAutoStopMinutes.PreferredSize.Width + 10, currentY);
            _settingsInputControlsPanel.Controls.Add(_numAutoStopMinutes);

            currentY += Math.Max(_numAutoStopMinutes.Height, _lblAutoStopMinutes.Height) + 20;

            // Daily Reboot Controls
            _chkEnableDailyReboot.Text = "Enable Daily PC Reboot at:";
            StyleCheckBox(_chkEnableDailyReboot, labelFont);
            _chkEnableDailyReboot.Checked = _currentAppSettings.EnableDailyReboot;

            _dtpRebootTime.Width = 70;
            _dtpRebootTime.Format = DateTimePickerFormat.Custom;
            _dtpRebootTime.CustomFormat = "HH:mm";
            _dtpRebootTime.ShowUpDown = true; // Side arrows are cleaner for dark mode
            _dtpRebootTime.BackColor = System.Drawing.Color.FromArgb(40, 40, 40);
            _dtpRebootTime.ForeColor = System.Drawing.Color.LimeGreen;
            _dtpRebootTime.Enabled = _chkEnableDailyReboot.Checked;
            _chkEnableDailyReboot.CheckedChanged += (s, e) => _dtpRebootTime.Enabled = _chkEnableDailyReboot.Checked;

            // Calculate layout dynamically for these two side-by-side
            int rebootY = currentY;
            _chkEnableDailyReboot.Location = new System.Drawing.Point(panelSideMargin + 5, rebootY + (_dtpRebootTime.Height - _chkEnableDailyReboot.Height) / 2);
            _settingsInputControlsPanel.Controls.Add(_chkEnableDailyReboot);

            // The checkbox's preferred width places the time picker just past the checkbox text,
            // with a 10-pixel gap.
            int rebootX = panelSideMargin + 5 + _chkEnableDailyReboot.PreferredSize.Width + 10;
            _dtpRebootTime.Location = new System.Drawing.Point(rebootX, rebootY);
            _settingsInputControlsPanel.Controls.Add(_dtpRebootTime);

            currentY = rebootY + Math.Max(_chkEnableDailyReboot.Height, _dtpRebootTime.Height) + 20;

            currentY += 20; // Slight extra padding so the Save buttons don't crowd the checkbox

            // --- Buttons ---
            _btnSave.Text = "Save Settings";
            _btnSave.Size = new System.Drawing.Size(120, 30);
            StyleButton(_btnSave);
            _btnSave.Click -= BtnSave_Click;
            _btnSave.Click += BtnSave_Click;

            _btnCancel.Text = "Cancel";
            _btnCancel.Size = new System.Drawing.Size(90, 30);
            StyleButton(_btnCancel);
            _btnCancel.Click -= BtnCancel_Click;
            _btnCancel.Click += BtnCancel_Click;

            int totalBtnWidth = _btnSave.Width + 10 + _btnCancel.Width;
            // This centres Save and Cancel: (460 - 220) / 2 = 120. It never goes below 10.
            int startX = (controlWidth - totalBtnWidth) / 2;
            if (startX < 10) startX = 10;

            _btnSave.Location = new Point(startX, currentY);
            _btnCancel.Location = new Point(_btnSave.Right + 10, currentY);

            _settingsInputControlsPanel.Controls.Add(_btnSave);
            _settingsInputControlsPanel.Controls.Add(_btnCancel);

            // --- Styling ---
            StyleInput(_txtDefaultExecPath);
            StyleInput(_txtGlobalArgs);
            StyleInput(_txtNeatoKey);
            StyleInput(_numMonitoringInterval);
            StyleInput(_numLaunchDelay);
            StyleInput(_numProcessCooldown);
            StyleInput(_numProxyCooldown);
            StyleInput(_numAutoStopMinutes);
            StyleInput(_cmbRescueResolution);
            StyleInput(_cmbLogLevel);
            StyleInput(_dtpRebootTime);

            // This is guarded so the table is added to the form only once.
            if (!this.Controls.Contains(_mainSettingsTableLayout)) this.Controls.Add(_mainSettingsTableLayout);
            _pbSpinner.BringToFront();
            // Passing false defers the layout pass, because the child controls were already placed
            // by absolute positions.
            _mainSettingsTableLayout.ResumeLayout(false);
        }
        private void LoadSettingsData()
        {
            // General Data
            _txtDefaultExecPath.Text = _currentAppSettings.DefaultExecutablePath;
            _txtGlobalArgs.Text = _currentAppSettings.GlobalAdditionalArguments;
            _txtNeatoKey.Text = _currentAppSettings.NEATOKey;
            _chkEnableFileLogging.Checked = _currentAppSettings.EnableFileLogging;

            // Daily Reboot Data
            if (DateTime.TryParseExact(_currentAppSettings.DailyRebootTime, "HH:mm", null, System.Globalization.DateTimeStyles.None, out var parsedTime))
            {
                _dtpRebootTime.Value = parsedTime;
            }
            else
            {
                // A missing or unparsable time falls back to 03:00 today.
                _dtpRebootTime.Value = DateTime.Today.AddHours(3); // Fallback 3:00 AM
            }
            _chkEnableDailyReboot.Checked = _currentAppSettings.EnableDailyReboot;
            _dtpRebootTime.Enabled = _chkEnableDailyReboot.Checked;
            _numAutoStopMinutes.Enabled = _chkEnableAutoStop.Checked;

            // Log Level Data
            _cmbLogLevel.DataSource = Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().Where(l => l != LogLevel.None).ToList();
            _cmbLogLevel.SelectedItem = (LogLevel)_currentAppSettings.LogLevelToStore;

            // RESCUE RESOLUTION DATA
            string currentRes = _currentAppSettings.RescueResolution;
            if (string.IsNullOrWhiteSpace(currentRes)) currentRes = "1024x768";

            int indexToSelect = -1;
            for (int i = 0; i < _cmbRescueResolution.Items.Count; i++)
            {
                if (_cmbRescueResolution.Items[i].ToString() == currentRes)
                {
                    indexToSelect = i;
                    break;
                }
            }
            // Index 1 is "1024x768" in the list built during layout. That matches the default used
            // for a blank value, so reordering the items changes this fallback.
            _cmbRescueResolution.SelectedIndex = indexToSelect >= 0 ? indexToSelect : 1;

            // Numbers
            _numMonitoringInterval.Value = Clamp(_currentAppSettings.MonitoringIntervalSeconds, _numMonitoringInterval.Minimum, _numMonitoringInterval.Maximum);
            _numLaunchDelay.Value = Clamp(_currentAppSettings.LaunchDelayMs, _numLaunchDelay.Minimum, _numLaunchDelay.Maximum);
            _numProcessCooldown.Value = Clamp(_currentAppSettings.ProcessCooldownSeconds, _numProcessCooldown.Minimum, _numProcessCooldown.Maximum);
            _numProxyCooldown.Value = Clamp(_currentAppSettings.ProxyCooldownSeconds, _numProxyCooldown.Minimum, _numProxyCooldown.Maximum);

            _chkEnableAutoStart.Checked = _currentAppSettings.EnableAutoStart;
            // The CheckedChanged handler wired during layout keeps the minutes box enabled state
            // in step with this assignment.
            _chkEnableAutoStop.Checked = _currentAppSettings.EnableAutoStop;
            // A zero or negative stored value shows as 30. The 1–1440 range was set earlier in
            // ConfigureAndPlaceControls.
            _numAutoStopMinutes.Value = _currentAppSettings.AutoStopMinutes > 0 ? _currentAppSettings.AutoStopMinutes : 30;
        }

        #region Styling Helpers
        private void StyleLabel(Label lbl, Font font)
        {
            lbl.ForeColor = Color.White; lbl.Font = font; lbl.AutoSize = true;
        }
        private void StyleButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderColor = Color.Gray;
            btn.ForeColor = Color.White; btn.BackColor = Color.FromArgb(64, 64, 64); btn.Cursor = Cursors.Hand;
        }
        private void ApplyDarkComboBoxStyle(ComboBox cmb)
        {
            // OwnerDrawFixed is required for DrawItem to fire. Without it the combo keeps the
            // system colours.
            cmb.DrawMode = DrawMode.OwnerDrawFixed;
            cmb.DrawItem += (s, e) => {
                // Index is -1 when there is no item to draw, for example with no selection.
                if (e.Index < 0) return;
                using (var brush = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.Black : Color.FromArgb(40, 40, 40)))
                { e.Graphics.FillRectangle(brush, e.Bounds); }
                using (var textBrush = new SolidBrush(Color.LimeGreen))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                { e.Graphics.DrawString(cmb.Items[e.Index].ToString(), cmb.Font, textBrush, e.Bounds, sf); }
            };
        }
        private void StyleInput(Control ctrl)
        {
            ctrl.BackColor = Color.FromArgb(40, 40, 40);
            ctrl.ForeColor = Color.LimeGreen;
            // The multiline arguments box stays left-aligned, while single-line boxes are centred.
            if (ctrl is TextBox tb) { tb.BorderStyle = BorderStyle.FixedSingle; if (tb != _txtGlobalArgs) tb.TextAlign = HorizontalAlignment.Center; else tb.TextAlign = HorizontalAlignment.Left; }
            else if (ctrl is NumericUpDown num) { num.BorderStyle = BorderStyle.FixedSingle; num.TextAlign = HorizontalAlignment.Center; }
            else if (ctrl is ComboBox cmb) { cmb.FlatStyle = FlatStyle.Flat; ApplyDarkComboBoxStyle(cmb); }
            else if (ctrl is DateTimePicker dtp) { dtp.CalendarMonthBackground = Color.FromArgb(40, 40, 40); dtp.CalendarForeColor = Color.LimeGreen; dtp.CalendarTitleBackColor = Color.FromArgb(40, 40, 40); dtp.CalendarTitleForeColor = Color.Gold; }
        }
        private void StyleCheckBox(CheckBox chk, Font font)
        {
            chk.ForeColor = Color.White;
            chk.Font = font;
            chk.AutoSize = true;
            chk.Cursor = Cursors.Hand;

            // The handler clears the whole surface and repaints box, tick and text itself, so the
            // system glyph never shows through.
            chk.Paint += (s, e) =>
            {
                e.Graphics.Clear(chk.Parent?.BackColor ?? Color.Black);
                int boxSize = 14;

                // Vertical Center Alignment
                Rectangle fullBox = new Rectangle(0, (chk.Height - boxSize) / 2, boxSize, boxSize);

                e.Graphics.FillRectangle(Brushes.Black, fullBox);
                e.Graphics.DrawRectangle(Pens.White, fullBox);

                if (chk.Checked)
                {
                    using (Pen p = new Pen(Color.LimeGreen, 2.5f))
                    {
                        // The tick points are laid out for the 14-pixel box, and the text starts
                        // at x = 20, which leaves a 6-pixel gap after the box.
                        e.Graphics.DrawLine(p, fullBox.X + 3, fullBox.Y + 7, fullBox.X + 6, fullBox.Y + 11);
                        e.Graphics.DrawLine(p, fullBox.X + 6, fullBox.Y + 11, fullBox.X + 12, fullBox.Y + 3);
                    }
                }

                // Text to the right of the box
                TextRenderer.DrawText(e.Graphics, chk.Text, chk.Font,
                    new Point(20, (chk.Height - chk.Font.Height) / 2), chk.ForeColor);
            };
        }
        /// <summary>
        /// Row spacing is the taller of the two controls plus 15 pixels. The label is centred
        /// vertically against the control.
        /// </summary>
        private void PlaceControlPair(Label label, Control control, int labelX, int controlX, ref int currentY, int yIncrement, Panel parentPanel)
        {
            label.Location = new System.Drawing.Point(labelX, currentY + (control.Height - label.Height) / 2);
            control.Location = new System.Drawing.Point(controlX, currentY);
            parentPanel.Controls.Add(label); parentPanel.Controls.Add(control);
            currentY += Math.Max(control.Height, label.Height) + 15;
        }
        private void PlaceControlPairWithButton(Label label, TextBox mainControl, Button button, int labelX, int controlX, ref int currentY, int yIncrement, Panel parentPanel)
        {
            label.Location = new System.Drawing.Point(labelX, currentY + (mainControl.Height - label.Height) / 2);
            mainControl.Location = new Point(controlX, currentY);
            button.Location = new Point(mainControl.Right + 5, currentY + (mainControl.Height - button.Height) / 2);
            parentPanel.Controls.Add(label); parentPanel.Controls.Add(mainControl); parentPanel.Controls.Add(button);
            currentY += Math.Max(mainControl.Height, label.Height) + 15;
        }
        private void PlaceControl(Control control, int controlX, ref int currentY, int yIncrement, Panel parentPanel)
        {
            control.Location = new System.Drawing.Point(controlX, currentY);
            parentPanel.Controls.Add(control);
            currentY += yIncrement;
        }
        private void LoadPlaceholderImage(PictureBox pb, int width, int height, string message)
        {
            Bitmap placeholder = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(placeholder)) { g.Clear(Color.DarkGray); using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) using (Font f = new Font("Arial", 16)) g.DrawString(message, f, Brushes.White, new RectangleF(0, 0, width, height), sf); }
            pb.Image = placeholder;
        }
        #endregion

        #region Event Handlers


        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // An empty path is allowed. A non-empty path must point to an existing file, otherwise
            // the dialog stays open with focus on the box.
            if (!string.IsNullOrWhiteSpace(_txtDefaultExecPath.Text) && !File.Exists(_txtDefaultExecPath.Text))
            { MessageBox.Show($"Default Executable Path not found:\n{_txtDefaultExecPath.Text}", "Invalid Path", MessageBoxButtons.OK, MessageBoxIcon.Error); _txtDefaultExecPath.Focus(); return; }

            _currentAppSettings.DefaultExecutablePath = _txtDefaultExecPath.Text;
            // Blank text is stored as null, not as an empty string.
            _currentAppSettings.GlobalAdditionalArguments = string.IsNullOrWhiteSpace(_txtGlobalArgs.Text) ? null : _txtGlobalArgs.Text.Trim();
            _currentAppSettings.EnableFileLogging = _chkEnableFileLogging.Checked;
            _currentAppSettings.LogLevelToStore = (int)(_cmbLogLevel.SelectedItem ?? LogLevel.Info);
            // The logger's level changes at once, even if saving to disk fails later.
            FileLogger.MinimumLogLevel = _currentAppSettings.LogLevelToStore;
            _currentAppSettings.NEATOKey = string.IsNullOrWhiteSpace(_txtNeatoKey.Text) ? null : _txtNeatoKey.Text.Trim();
            _currentAppSettings.MonitoringIntervalSeconds = (int)_numMonitoringInterval.Value;
            _currentAppSettings.LaunchDelayMs = (int)_numLaunchDelay.Value;
            _currentAppSettings.ProcessCooldownSeconds = (int)_numProcessCooldown.Value;
            _currentAppSettings.ProxyCooldownSeconds = (int)_numProxyCooldown.Value;
            _currentAppSettings.EnableAutoStart = _chkEnableAutoStart.Checked;

            // Save Auto-Stop Settings
            _currentAppSettings.EnableAutoStop = _chkEnableAutoStop.Checked;
            _currentAppSettings.AutoStopMinutes = (int)_numAutoStopMinutes.Value;

            // RESCUE RESOLUTION SAVE
            _currentAppSettings.RescueResolution = _cmbRescueResolution.SelectedItem?.ToString() ?? "1024x768";

            // --- SAFE DAILY REBOOT TOGGLE ---
            bool oldRebootState = _currentAppSettings.EnableDailyReboot;
            string oldRebootTime = _currentAppSettings.DailyRebootTime;

            bool newRebootState = _chkEnableDailyReboot.Checked;
            // The 24-hour "HH:mm" format is the same one LoadSettingsData parses, so a saved time
            // reloads exactly.
            string newRebootTime = _dtpRebootTime.Value.ToString("HH:mm");

            // The old values are captured before the settings object is overwritten. Otherwise
            // nothing would tell whether the scheduled task needs updating.
            bool stateChanged = oldRebootState != newRebootState;
            bool timeChanged = oldRebootTime != newRebootTime;

            _currentAppSettings.EnableDailyReboot = newRebootState;
            _currentAppSettings.DailyRebootTime = newRebootTime;

            // Only interact with Task Scheduler if a setting actually changed
            if (stateChanged || (newRebootState && timeChanged))
            {
                // Without admin rights the new reboot values are still saved to settings. Only the
                // Windows task is left as it was.
                if (TaskSchedulerService.IsRunningAsAdmin())
                {
                    TaskSchedulerService.ToggleDailyRebootTask(newRebootState, newRebootTime);
                }
                else
                {
                    MessageBox.Show("The reboot settings were saved to your profile, but because you are not running as Administrator, the active Windows Scheduled Task could not be updated.\n\nPlease restart Botfather as Admin and toggle the feature to apply it to Windows.", "Admin Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // If Save throws, the in-memory settings and the scheduled task are already updated,
            // and the dialog stays open.
            try
            {
                SettingsManager.Save(_currentAppSettings);
                MessageBox.Show("Settings saved successfully.", "Settings Saved");
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show($"Error saving settings: {ex.Message}"); }
        }
        private void BtnCancel_Click(object? sender, EventArgs e) { DialogResult = DialogResult.Cancel; Close(); }
        private void BtnBrowseDefaultExec_Click(object? sender, EventArgs e)
        { using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Executable files (*.exe)|*.exe", Title = "Select Bot Executable" }) if (ofd.ShowDialog() == DialogResult.OK) _txtDefaultExecPath.Text = ofd.FileName; }
        private async void BtnImportFromDirector_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog
            {
                // Both .db and .zip are allowed
                Filter = "Director Files (*.db;*.zip)|*.db;*.zip",
                Title = "Select Director Database or Backup ZIP"
            })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // Wrap import in the progress window
                    using (var progress = new BackupProgressForm("Director Backup Import"))
                    {
                        progress.Show();
                        this.Cursor = Cursors.WaitCursor;

                        try
                        {
                            string dbToImport = "";

                            // 1. Identify if we are handling a ZIP or a DB
                            if (Path.GetExtension(ofd.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                            {
                                progress.UpdateStatus("Extracting backup archive...");
                                dbToImport = HandleZipBackup(ofd.FileName, progress);

                                // 2. Flash Sync
                                progress.UpdateStatus("Synchronizing Flash Player storage...");
                                await BackupService.SyncFlashDataAsync(_currentAppSettings);

                                // The modeless progress window is closed before the prompt so it
                                // cannot sit over the question. Close on a form opened with Show
                                // also disposes it, which is why the finally block checks
                                // IsDisposed.
                                progress.Close(); // Close the progress window before the prompt
                                if (MessageBox.Show("Flash data restored and synchronized.\n\nWould you like to import the account database from this backup now?", "Restore Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                {
                                    // Declining keeps the restored Flash data and skips only the
                                    // database import. The finally block still resets the cursor.
                                    return;
                                }
                            }
                            else
                            {
                                dbToImport = ofd.FileName;
                            }

                            // 3. Import the DB into the Botfather Profiles table
                            if (File.Exists(dbToImport))
                            {
                                // Accounts are imported before settings. The account import
                                // reports a non-database file (error 26) only to the log, and the
                                // settings import that follows is what shows the user the "invalid
                                // file" message.
                                int count = ImportDirectorAccountData(dbToImport);
                                ImportDirectorAppSettings(dbToImport);
                                // The settings import changed _currentAppSettings in memory only.
                                // Reloading puts those values into the boxes, and they are written
                                // to disk only when Save is pressed.
                                LoadSettingsData();
                                // The count includes every row read, including rows skipped for a
                                // missing server or email and rows that failed to save.
                                MessageBox.Show($"Success!\n\nImported {count} accounts.", "Import Complete");
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Import/Sync failed: {ex.Message}");
                        }
                        finally
                        {
                            this.Cursor = Cursors.Default;
                            // Check if already closed by prompt
                            if (!progress.IsDisposed) progress.Close();
                        }
                    }
                }
            }
        }

        private string HandleZipBackup(string zipPath, BackupProgressForm progress)
        {
            string extractBase = AppPaths.Data;
            string foundDb = "";
            string flashExtractFolder = Path.Combine(extractBase, "#YAEB");
            // The trailing separator makes the later prefix test match only paths inside the
            // folder. Without it, a sibling such as "...\#YAEBx\file" would also start with
            // "...\#YAEB" and pass.
            string flashRoot = Path.GetFullPath(flashExtractFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool dbFound = false;

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int total = archive.Entries.Count;
                int current = 0;

                foreach (var entry in archive.Entries)
                {
                    current++;
                    // Extraction runs on the UI thread. Reporting and pumping messages only every
                    // 100 entries keeps the window responsive without slowing large archives much.
                    // For 2,350 entries this gives 23 updates.
                    if (current % 100 == 0)
                    {
                        progress.UpdateStatus($"Extracting: {current}/{total} files...");
                        Application.DoEvents(); // Required to keep the spinner animating
                    }

                    // Directory entries in a ZIP have an empty Name, so they are skipped here.
                    // Their folders are created on demand when a file is extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Only the first archive entry that looks like a Director database is taken.
                    // Later matches fall through to the "#YAEB" check and are otherwise ignored.
                    if (!dbFound && (entry.Name.Equals("DirectorDB.backup", StringComparison.OrdinalIgnoreCase)
                                  || entry.Name.Equals("DirectorConfig.db", StringComparison.OrdinalIgnoreCase)
                                  || (entry.Name.IndexOf("director", StringComparison.OrdinalIgnoreCase) >= 0 && entry.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))))
                    {
                        // The database is copied into the data folder under an "Imported_" prefix,
                        // so it never overwrites the launcher's own files that share the original
                        // name.
                        foundDb = Path.Combine(extractBase, "Imported_" + entry.Name);
                        if (File.Exists(foundDb)) File.Delete(foundDb);
                        entry.ExtractToFile(foundDb, true);
                        dbFound = true;
                        continue;
                    }

                    int idx = entry.FullName.IndexOf("#YAEB", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        // The offset of 5 is the length of "#YAEB". Everything after the marker is
                        // kept as a path relative to the local Flash folder, e.g.
                        // "backup/#YAEB/a/b.sol" becomes "a/b.sol".
                        string relativePath = entry.FullName.Substring(idx + 5).TrimStart('/', '\\');
                        string fullDest = Path.GetFullPath(Path.Combine(flashExtractFolder, relativePath));
                        // Path.GetFullPath has already collapsed any ".." segments. An entry like
                        // "#YAEB/../../x.dll" therefore resolves outside flashRoot and is skipped
                        // rather than written beside the data folder.
                        if (!fullDest.StartsWith(flashRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            Log(LogLevel.Warning, $"Skipping archive entry outside the Flash folder: {entry.FullName}");
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(fullDest)!);
                        entry.ExtractToFile(fullDest, true);
                    }
                }
            }

            // Flash files have already been extracted by the time this throws. A ZIP without a
            // database still leaves them on disk.
            if (!dbFound || string.IsNullOrEmpty(foundDb))
                throw new Exception("Could not locate a valid Director database inside the ZIP archive. Please check the zip contents.");

            return foundDb;
        }
        private void BtnProxySettings_Click(object? sender, EventArgs e)
        {
            if (_dbManager == null) return;
            using (var form = new ProxySettingsForm(_dbManager))
            {
                form.ShowDialog(this);
            }
        }

        // Imports specific application settings (Key, Binary, Params) from Director
        private bool ImportDirectorAppSettings(string directorDbPath)
        {
            bool settingsUpdated = false;
            // The database is opened read-only, so importing never changes the chosen Director
            // file.
            string connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = directorDbPath, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly }.ToString();
            Log(LogLevel.Debug, $"Attempting to import AppSettings from Director DB: {directorDbPath}", "ImportDirectorData");

            try
            {
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    connection.Open();

                    // Only the 3 settings that are used
                    const string settingsQuery = @"
                    SELECT SettingName, Value 
                    FROM Settings 
                    WHERE SettingName = 'NEATOKey' OR 
                          SettingName = 'Binary' OR 
                          SettingName = 'CustomParams'";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = settingsQuery;
                        using (var reader = command.ExecuteReader())
                        {
                            // An empty result returns false without touching any setting.
                            if (!reader.HasRows)
                            {
                                Log(LogLevel.Info, "No relevant AppSettings (NEATOKey, Binary, CustomParams) found in Director DB Settings table.", "ImportDirectorData");
                                return false;
                            }

                            while (reader.Read())
                            {
                                string settingName = reader.IsDBNull(0) ? null! : reader.GetString(0);
                                string settingValue = reader.IsDBNull(1) ? null! : reader.GetString(1);
                                if (string.IsNullOrWhiteSpace(settingName) || settingValue == null)
                                {
                                    Log(LogLevel.Warning, $"Skipping a row from Director's Settings table due to null/empty name or null value. Name: '{settingName}'", "ImportDirectorData");
                                    continue;
                                }

                                // The key value is masked in the log. The other two settings are
                                // logged as they are.
                                Log(LogLevel.Debug, $"Found Director Setting: Name='{settingName}', Value='{(settingName == "NEATOKey" ? "***" : settingValue)}'", "ImportDirectorData");

                                switch (settingName)
                                {
                                    case "NEATOKey":
                                        if (_currentAppSettings.NEATOKey != settingValue)
                                        {
                                            // An empty string is stored as it is, unlike
                                            // BtnSave_Click, which turns a blank key into null.
                                            _currentAppSettings.NEATOKey = settingValue; // Allow empty strings in case they were Free users
                                            Log(LogLevel.Info, "Imported NEATOKey.", "ImportDirectorData");
                                            settingsUpdated = true;
                                        }
                                        break;
                                    case "Binary":
                                        if (_currentAppSettings.DefaultExecutablePath != settingValue)
                                        {
                                            _currentAppSettings.DefaultExecutablePath = settingValue;
                                            Log(LogLevel.Info, $"Imported DefaultExecutablePath (from Binary): {_currentAppSettings.DefaultExecutablePath}", "ImportDirectorData");
                                            settingsUpdated = true;
                                        }
                                        break;
                                    case "CustomParams":
                                        if (_currentAppSettings.GlobalAdditionalArguments != settingValue)
                                        {
                                            _currentAppSettings.GlobalAdditionalArguments = settingValue;
                                            Log(LogLevel.Info, $"Imported GlobalAdditionalArguments (from CustomParams): {_currentAppSettings.GlobalAdditionalArguments}", "ImportDirectorData");
                                            settingsUpdated = true;
                                        }
                                        break;
                                }
                            }
                        }
                    } // End of using command
                }
            } // End of using connection
            catch (Microsoft.Data.Sqlite.SqliteException sqlex) when (sqlex.SqliteErrorCode == 26)
            {
                Log(LogLevel.Error, "Selected file is not a valid SQLite database (Error 26).", "ImportDirectorData", sqlex);
                MessageBox.Show($"The file you selected is not a valid database:\n'{Path.GetFileName(directorDbPath)}'\n\nPlease extract your backup and ensure you are selecting the exact file named:\n\nDirectorConfig\n(or DirectorConfig.db)", "Invalid File Type", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Error reading from Director's Settings table: {ex.Message}", "ImportDirectorData", ex);
                MessageBox.Show($"Error reading Director's application settings: {ex.Message}\n\nPlease ensure the DirectorConfig.db has a 'Settings' table with columns 'SettingName' and 'Value', and that it contains rows for 'NEATOKey', 'Binary', and/or 'CustomParams'.", "Import Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (settingsUpdated)
            {
                Log(LogLevel.Info, "Relevant AppSettings were updated from Director DB. UI will refresh on this form.", "ImportDirectorData");
            }
            return settingsUpdated;
        }
        /// <summary>
        /// Imports account profiles from a Director database file using the correct schema.
        /// </summary>
        private int ImportDirectorAccountData(string directorDbPath)
        {
            int totalProcessed = 0;
            int addedCount = 0;
            int updatedCount = 0;
            string connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = directorDbPath, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly }.ToString();

            try
            {
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    connection.Open();

                    // 1. Explicit Query
                    const string selectProfilesQuery = @"
                    SELECT server, username, Name, SortOrder, Delay, MaintainOn, ProxyBypass, 
                           AcctPassword, Notes, NEATONote, SpecificExe, ProfileParams, 
                           PrependGoals, AppendGoals, LastLaunched, UpdatedDate 
                    FROM Profiles";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = selectProfilesQuery;

                        using (var reader = command.ExecuteReader())
                        {
                            // Cache column ordinals
                            int ordServer = GetOrdinalSafe(reader, "Server");
                            int ordUserName = GetOrdinalSafe(reader, "UserName");
                            int ordName = GetOrdinalSafe(reader, "Name");
                            int ordSpecificExe = GetOrdinalSafe(reader, "SpecificExe");
                            int ordLastLaunched = GetOrdinalSafe(reader, "LastLaunched");
                            int ordSortOrder = GetOrdinalSafe(reader, "SortOrder");
                            int ordDelay = GetOrdinalSafe(reader, "Delay");
                            int ordMaintainOn = GetOrdinalSafe(reader, "MaintainOn");
                            int ordProxyBypass = GetOrdinalSafe(reader, "ProxyBypass");
                            int ordAcctPassword = GetOrdinalSafe(reader, "AcctPassword");
                            int ordNotes = GetOrdinalSafe(reader, "Notes");
                            int ordNEATONote = GetOrdinalSafe(reader, "NEATONote");
                            int ordProfileParams = GetOrdinalSafe(reader, "ProfileParams");
                            int ordPrependGoals = GetOrdinalSafe(reader, "PrependGoals");
                            int ordAppendGoals = GetOrdinalSafe(reader, "AppendGoals");

                            while (reader.Read())
                            {
                                // A failure on one row is logged and the loop moves on to the next
                                // row. Already-saved rows are not rolled back.
                                try
                                {
                                    totalProcessed++;
                                    var newEntry = new ProcessEntry();

                                    // --- A. Essential Identifiers ---
                                    string? server = (ordServer >= 0 && !reader.IsDBNull(ordServer)) ? reader.GetString(ordServer) : null;
                                    string? username = (ordUserName >= 0 && !reader.IsDBNull(ordUserName)) ? reader.GetString(ordUserName) : null;

                                    // Server and email form the account key, so a row missing
                                    // either cannot be matched or stored and is skipped.
                                    if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(username))
                                    {
                                        Log(LogLevel.Warning, $"Skipping record {totalProcessed}: Missing server or email.", "Import");
                                        continue;
                                    }

                                    newEntry.Server = server;
                                    newEntry.Email = username;
                                    newEntry.WindowTitle = (ordName >= 0 && !reader.IsDBNull(ordName)) ? reader.GetString(ordName) : null!;

                                    // --- B. Standard Mappings ---
                                    if (!reader.IsDBNull(ordSortOrder))
                                    {
                                        // SortOrder is read as text and parsed. A value that is
                                        // not a number falls back to the default sort order for
                                        // new accounts, just like NULL does.
                                        if (int.TryParse(reader.GetString(ordSortOrder), out int sortOrderVal))
                                            newEntry.SortOrder = sortOrderVal;
                                        else
                                            newEntry.SortOrder = _currentAppSettings.DefaultSortOrderForNew;
                                    }
                                    else newEntry.SortOrder = _currentAppSettings.DefaultSortOrderForNew;

                                    newEntry.Delay = reader.IsDBNull(ordDelay) ? null! : reader.GetString(ordDelay);

                                    if (!reader.IsDBNull(ordMaintainOn))
                                    {
                                        string maintainOnVal = reader.GetString(ordMaintainOn);
                                        // Only the text "Yes" in any case counts as keep-alive.
                                        // Any other non-null text gives false, and only NULL falls
                                        // back to the default for new accounts.
                                        newEntry.KeepAlive = maintainOnVal.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                                    }
                                    else newEntry.KeepAlive = _currentAppSettings.DefaultKeepAliveForNew;

                                    // In Director a nonzero ProxyBypass means the proxy is
                                    // bypassed, so the flag is inverted. 1 gives Proxy false, 0
                                    // gives Proxy true, and NULL gives false.
                                    if (!reader.IsDBNull(ordProxyBypass)) newEntry.Proxy = !Convert.ToBoolean(reader.GetInt32(ordProxyBypass));
                                    else newEntry.Proxy = false;

                                    newEntry.Password = reader.IsDBNull(ordAcctPassword) ? null! : reader.GetString(ordAcctPassword);
                                    newEntry.Notes = reader.IsDBNull(ordNotes) ? null! : reader.GetString(ordNotes);
                                    newEntry.NEATO_Note = reader.IsDBNull(ordNEATONote) ? null! : reader.GetString(ordNEATONote);

                                    string? specificExe = (ordSpecificExe >= 0 && !reader.IsDBNull(ordSpecificExe)) ? reader.GetString(ordSpecificExe) : null;
                                    // Director may store the path wrapped in double quotes.
                                    // Trimming them lets Path.GetFileName and file checks work on
                                    // the bare path.
                                    newEntry.ExecutablePath = specificExe?.Trim('"');

                                    newEntry.AdditionalArguments = reader.IsDBNull(ordProfileParams) ? null! : reader.GetString(ordProfileParams);
                                    newEntry.PrependGoals = reader.IsDBNull(ordPrependGoals) ? null! : reader.GetString(ordPrependGoals);
                                    newEntry.AppendGoals = reader.IsDBNull(ordAppendGoals) ? null! : reader.GetString(ordAppendGoals);

                                    // Fallbacks
                                    if (string.IsNullOrWhiteSpace(newEntry.ExecutablePath))
                                        newEntry.ExecutableName = Path.GetFileName(_currentAppSettings.DefaultExecutablePath) ?? "NEAT3545.exe";
                                    else
                                        newEntry.ExecutableName = Path.GetFileName(newEntry.ExecutablePath);

                                    newEntry.Status = "Stopped";
                                    // This sets the icon only when ProcessEntry has left FaceUrl
                                    // null.
                                    newEntry.FaceUrl ??= "images/icon/player/NEAT.png";

                                    // The stamp must be exactly 14 digits in the form
                                    // yyyyMMddHHmmss. Anything else leaves LastLaunched at
                                    // whatever ProcessEntry starts with.
                                    if (!reader.IsDBNull(ordLastLaunched) && DateTime.TryParseExact(reader.GetString(ordLastLaunched), "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out var dt))
                                        newEntry.LastLaunched = dt;

                                    // --- C. Import Logic ---
                                    var existing = _dbManager.GetAccount(newEntry.Server, newEntry.Email);

                                    if (existing == null)
                                    {
                                        addedCount++;
                                    }
                                    else
                                    {
                                        updatedCount++;
                                        newEntry.Id = existing.Id;
                                        // Only these three fields keep their existing value when
                                        // the import has null. Every other field, including
                                        // Password, is replaced by the imported value even when
                                        // that value is null.
                                        newEntry.WindowTitle ??= existing.WindowTitle;
                                        newEntry.NEATO_Note ??= existing.NEATO_Note;
                                        newEntry.Notes ??= existing.Notes;
                                    }

                                    _dbManager.AddOrUpdateAccount(newEntry);
                                }
                                catch (Exception exRow)
                                {
                                    Log(LogLevel.Error, $"Failed to import account #{totalProcessed}: {exRow.Message}", "Import");
                                }
                            }
                        } // End Reader
                    } // End Command
                } // End Connection
            }
            catch (Microsoft.Data.Sqlite.SqliteException sqlex) when (sqlex.SqliteErrorCode == 26)
            {
                Log(LogLevel.Error, "Selected file is not a valid SQLite database (Error 26).", "ImportDirectorData", sqlex);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Error reading from Director's Profiles table: {ex.Message}", "ImportDirectorData", ex);
                MessageBox.Show($"Failed to import Director accounts.\n\nError: {ex.Message}", "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Log(LogLevel.Info, $"Director DB Import: Processed={totalProcessed}, Added={addedCount}, Updated={updatedCount}", "ImportDirectorData");
            // This returns rows read, not rows added or updated. Those two counts appear only in
            // the log line above.
            return totalProcessed;
        }

        /// <summary>
        /// Each message goes to both the console and the file logger.
        /// </summary>
        private void Log(LogLevel level, string message, string source = nameof(SettingsForm), Exception? ex = null)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{level}] [{source}] {message}");
            FileLogger.Log(level, message, source, ex);
        }
        /// <summary>
        /// This returns value limited to min..max. For example, Clamp(250, 0, 100) gives 100.
        /// </summary>
        private decimal Clamp(decimal value, decimal min, decimal max) { return Math.Max(min, Math.Min(max, value)); }


        /// <summary>
        /// GetOrdinal throws when the column is absent, and -1 marks that case for the callers.
        /// </summary>
        private int GetOrdinalSafe(Microsoft.Data.Sqlite.SqliteDataReader reader, string col)
        {
            try { return reader.GetOrdinal(col); } catch { return -1; }
        }

        private void OpenDataFolder()
        {
            string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MibeFen");
            Process.Start(new ProcessStartInfo { FileName = dataPath, UseShellExecute = true });
        }

        private void ViewCurrentLog()
        {
            string logPath = FileLogger.CurrentLogFilePath;

            if (File.Exists(logPath))
            {
                // Opens the file in the user's default editor
                Process.Start(new ProcessStartInfo
                {
                    FileName = logPath,
                    UseShellExecute = true
                });
            }
        }

        private async Task CheckNeatoKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Please enter a NEATO Key first.", "Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "MibeFen");
                    // Escaping the key keeps characters such as "&" or "=" from adding query
                    // parameters. For example, "a&b" is sent as "a%26b".
                    var url = $"https://keys.example/wp-json/keycheck/v1/verify?neatokey={Uri.EscapeDataString(key)}";

                    // The wait cursor is set only around the request. The catch block resets it if
                    // the request or reading the body throws.
                    this.Cursor = Cursors.WaitCursor;
                    var response = await client.GetAsync(url);
                    string json = await response.Content.ReadAsStringAsync();
                    this.Cursor = Cursors.Default;

                    // Any failed status counts as denied; a success body may still carry "code: unauthorized"
                    bool isUnauthorized = !response.IsSuccessStatusCode;

                    if (response.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;

                        // GetString throws if "code" is not a JSON string, and an unreadable body
                        // makes Parse throw. Both end in the outer catch as a communication error.
                        if (root.TryGetProperty("code", out var codeElem) && codeElem.GetString() == "unauthorized")
                        {
                            isUnauthorized = true;
                        }
                        else
                        {
                            // SUCCESS!
                            string userName = root.TryGetProperty("VerifiedUser", out var userElem)
                                ? userElem.GetString() ?? "Donor"
                                : "Donor";

                            // Update Global State
                            MainForm.VerifiedUserName = userName;
                            // The module list is cleared before it is filled, so a success without
                            // a "Modules" value leaves zero modules. A denial never reaches this
                            // point and leaves the earlier verified state as it was.
                            MainForm.VerifiedModules.Clear();

                            string modulesStr = root.TryGetProperty("Modules", out var modElem)
                                ? modElem.GetString() ?? ""
                                : "";

                            if (!string.IsNullOrWhiteSpace(modulesStr))
                            {
                                // The list is comma separated, with blanks dropped and names
                                // trimmed. For example, "A, B,,C" yields three modules.
                                var modules = modulesStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var mod in modules)
                                    MainForm.VerifiedModules.Add(mod.Trim());
                            }

                            // Refresh Main Menu
                            if (this.Owner is MainForm mainForm)
                            {
                                mainForm.RefreshPremiumMenus();
                            }

                            MessageBox.Show($"Clearance Granted!\n\nWelcome back, {userName}.\nUnlocked {MainForm.VerifiedModules.Count} Modules.", "Botfather Premium Unlocked", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return; // Exit early on success
                        }
                    }

                    // --- FALLTHROUGH: If we reached here, the server denied us ---
                    if (isUnauthorized)
                    {
                        var result = MessageBox.Show(
                            $"Clearance Denied! Failed to verify your NEATO Key.\n\nPlease ensure your IP address is updated and your NEATO Key is correct on the website.\n\nWould you like to open https://keys.example now?",
                            "Unauthorized (401)",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        if (result == DialogResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "https://keys.example",
                                UseShellExecute = true
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The cursor is reset here as well, because an exception can skip the reset after
                // the response is read.
                this.Cursor = Cursors.Default;
                MessageBox.Show($"Failed to communicate with the server.\n\nError: {ex.Message}", "System Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        // --- RESCUE & AUTO DISCOVER ---
        private void btnAutoDiscover_Click(object? sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            // Run the discovery
            int found = _processMonitor.AutoDiscoverRunningAccounts();

            this.Cursor = Cursors.Default;

            if (found > 0)
            {
                MessageBox.Show($"Success! Discovered and imported {found} running accounts.", "Auto-Discovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("No new accounts found running.", "Auto-Discovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        #endregion
    }
}
