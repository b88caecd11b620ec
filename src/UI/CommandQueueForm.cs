/*
 * Lets an operator pick a server, compose a scoped command and queue it through DatabaseManager,
 * then shows that server's 50 newest queue rows colour-coded by status. Servers are found by
 * scanning the data folder for per-server database files. The chosen name, lowercased, is passed
 * to both QueueCommand and ExecuteRawQuery, so every read and write goes to the selected server's
 * store. Window layout is restored under the "queue" key at construction and saved on close.
 * Changing server, dispatching or pressing refresh all reload the grid.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.UI
{
    public class CommandQueueForm : Form
    {
        private readonly DatabaseManager _dbManager;
        private ComboBox _cmbServer = new ComboBox();
        private ComboBox _cmbScopeType = new ComboBox();
        private TextBox _txtTarget = new TextBox();
        private ComboBox _cmbAction = new ComboBox();
        private TextBox _txtPayload = new TextBox();
        private DataGridView _dgvQueue = new DataGridView();
        private Button _btnRefresh = new Button();
        /// <summary>
        /// Server to preselect in LoadServers; it is uppercased before matching because list
        /// entries are stored uppercase.
        /// </summary>
        private string _initialServer;

        public CommandQueueForm(DatabaseManager dbManager, string initialServer = "")
        {
            _dbManager = dbManager;
            _initialServer = initialServer;

            this.Text = "⚡ Command Dispatcher";
            this.Size = new Size(1000, 700);
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.StartPosition = FormStartPosition.CenterParent;
            AppSettings settings = SettingsManager.Load(_dbManager);

            // Runs before the controls are built, so a saved size or position overrides the
            // defaults set just above.
            SettingsManager.LoadFormLayout(this, "queue", settings);

            InitializeControls();
            // Must follow InitializeControls: the initial selection made here fires the
            // SelectedIndexChanged handler wired there, which fills the grid when the form opens.
            LoadServers();
        }

        private void InitializeControls()
        {
            // --- Top Panel: Order Entry ---
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 220, Padding = new Padding(15) };

            // Row 1: Server & Scope
            Label lblServer = new Label { Text = "Target Server:", Location = new Point(20, 20), AutoSize = true, ForeColor = Color.Gold };
            _cmbServer.Location = new Point(120, 18);
            _cmbServer.Width = 150;
            _cmbServer.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbServer.SelectedIndexChanged += (s, e) => RefreshQueue();

            Label lblScopeType = new Label { Text = "Target Scope:", Location = new Point(20, 60), AutoSize = true, ForeColor = Color.Gold };
            _cmbScopeType.Location = new Point(120, 58);
            _cmbScopeType.Width = 150;
            _cmbScopeType.DropDownStyle = ComboBoxStyle.DropDownList;
            // Only the first word of each entry is used as the scope type when sending, so "CITY
            // (Coords)" becomes "CITY" and "ANY (Global Broadcast)" becomes "ANY".
            _cmbScopeType.Items.AddRange(new string[] { "ANY (Global Broadcast)", "ALLIANCE", "LORD", "CITY (Coords)", "EMAIL" });
            // Set before the handler is attached, so the handler does not run at startup; the
            // target box is disabled explicitly below instead.
            _cmbScopeType.SelectedIndex = 0;
            _cmbScopeType.SelectedIndexChanged += CmbScopeType_SelectedIndexChanged;

            _txtTarget.Location = new Point(280, 58);
            _txtTarget.Width = 200;
            _txtTarget.BackColor = Color.FromArgb(40, 40, 40);
            _txtTarget.ForeColor = Color.LimeGreen;
            _txtTarget.Enabled = false; // Disabled for ANY scope

            // Row 2: Action & Payload
            Label lblAction = new Label { Text = "Action Command:", Location = new Point(20, 100), AutoSize = true, ForeColor = Color.Gold };
            // Not a DropDownList, so the operator may type any action; the listed items are only
            // suggestions.
            _cmbAction.Location = new Point(120, 98);
            _cmbAction.Width = 150;
            _cmbAction.Items.AddRange(new string[] { "EXECUTE_SCRIPT", "UPDATE_WEBHOOKS", "RESTART_BOT", "HALT_OPERATIONS" });
            _cmbAction.Text = "EXECUTE_SCRIPT";

            Label lblPayload = new Label { Text = "Payload Data:", Location = new Point(20, 140), AutoSize = true, ForeColor = Color.Gold };
            _txtPayload.Location = new Point(120, 138);
            _txtPayload.Width = 360;
            _txtPayload.Height = 60;
            _txtPayload.Multiline = true;
            _txtPayload.BackColor = Color.FromArgb(40, 40, 40);
            _txtPayload.ForeColor = Color.White;
            _txtPayload.Text = "example_script.txt";

            Button btnSend = new Button
            {
                Text = "🚀 DISPATCH ORDER",
                Location = new Point(520, 138),
                Size = new Size(180, 60),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.DarkRed,
                ForeColor = Color.White,
                Font = new Font(Font, FontStyle.Bold)
            };
            btnSend.Click += BtnSend_Click;

            // Replaces the instance created by the field initializer, so the click handler and
            // layout belong to this new button.
            _btnRefresh = new Button
            {
                Text = "🔄 Refresh Queue",
                Location = new Point(720, 138),
                Size = new Size(150, 60),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(64, 64, 64)
            };
            _btnRefresh.Click += (s, e) => RefreshQueue();

            topPanel.Controls.AddRange(new Control[] { lblServer, _cmbServer, lblScopeType, _cmbScopeType, _txtTarget, lblAction, _cmbAction, lblPayload, _txtPayload, btnSend, _btnRefresh });


            // --- Bottom Panel: Queue Display ---
            _dgvQueue.Dock = DockStyle.Fill;
            _dgvQueue.BackgroundColor = Color.Black;
            _dgvQueue.ForeColor = Color.White;
            _dgvQueue.ReadOnly = true;
            _dgvQueue.AllowUserToAddRows = false;
            _dgvQueue.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _dgvQueue.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            _dgvQueue.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gold;
            _dgvQueue.EnableHeadersVisualStyles = false;

            // Docking is applied in reverse order of addition, so the top panel claims the top
            // strip first and the grid fills what remains.
            this.Controls.Add(_dgvQueue);
            this.Controls.Add(topPanel);
        }

        private void LoadServers()
        {
            string[] files = Directory.GetFiles(AppPaths.Data, "server_*_data.db");
            foreach (var file in files)
            {
                // Example: "server_alpha_data.db" becomes "server_alpha_data", then "ALPHA"; later
                // calls lowercase it back to "alpha".
                string name = Path.GetFileNameWithoutExtension(file).Replace("server_", "").Replace("_data", "").ToUpper();
                _cmbServer.Items.Add(name);
            }

            if (!string.IsNullOrEmpty(_initialServer))
            {
                int index = _cmbServer.FindStringExact(_initialServer.ToUpper());
                // An unknown initial server falls back to the first entry; with no database files
                // nothing is selected, and refresh and send then return early.
                if (index >= 0) _cmbServer.SelectedIndex = index;
                else if (_cmbServer.Items.Count > 0) _cmbServer.SelectedIndex = 0;
            }
            else if (_cmbServer.Items.Count > 0)
            {
                _cmbServer.SelectedIndex = 0;
            }
        }

        private void CmbScopeType_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool isGlobal = _cmbScopeType.Text.StartsWith("ANY");
            _txtTarget.Enabled = !isGlobal;

            // Clears any leftover target so it does not reappear when a named scope is chosen
            // again.
            if (isGlobal) _txtTarget.Clear();
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            // With no server selected there is no database to queue into.
            if (_cmbServer.SelectedIndex == -1) return;
            string server = _cmbServer.Text.ToLower();
            string action = _cmbAction.Text.Trim();
            string payload = _txtPayload.Text.Trim();

            // Construct the Scope String: "ANY" or "TYPE:TARGET"
            string scopeType = _cmbScopeType.Text.Split(' ')[0];
            string targetName = _txtTarget.Text.Trim();

            if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(payload))
            {
                MessageBox.Show("Action and Payload are required.", "Invalid Order");
                return;
            }

            // Example: scope "CITY (Coords)" with target "120,45" gives "CITY:120,45". The string
            // is built before the empty-target check but is used only after that check passes.
            string scopeString = scopeType == "ANY" ? "ANY" : $"{scopeType}:{targetName}";

            if (scopeType != "ANY" && string.IsNullOrWhiteSpace(targetName))
            {
                MessageBox.Show($"Please specify the target {scopeType.ToLower()}.", "Missing Target");
                return;
            }

            _dbManager.QueueCommand(server, scopeString, action, payload, null);

            MessageBox.Show($"Command [{action}] queued for {scopeString} on {server.ToUpper()}.", "Order Dispatched");
            // Reloads the grid so the newly queued order can appear among the latest rows.
            RefreshQueue();
        }

        private void RefreshQueue()
        {
            if (_cmbServer.SelectedIndex == -1) return;
            string server = _cmbServer.Text.ToLower();

            // No server filter is needed because the query runs against the selected server's own
            // database; only the 50 newest rows by CreatedAt are shown.
            string query = @"
                SELECT Id, JobId, TargetScope, Action, Payload, Status, CreatedAt, UpdatedAt 
                FROM CommandQueue 
                ORDER BY CreatedAt DESC LIMIT 50;";

            var data = _dbManager.ExecuteRawQuery(server, query);
            // Rebinding rebuilds every row, so the colouring below must run again after each
            // refresh.
            _dgvQueue.DataSource = data;

            // Colorize statuses
            foreach (DataGridViewRow row in _dgvQueue.Rows)
            {
                // A null Status becomes an empty string; it and any status not listed keep the
                // grid's white text.
                string status = row.Cells["Status"].Value?.ToString() ?? "";
                if (status == "Pending") row.DefaultCellStyle.ForeColor = Color.Orange;
                else if (status == "Executing") row.DefaultCellStyle.ForeColor = Color.Cyan;
                else if (status == "Completed") row.DefaultCellStyle.ForeColor = Color.LimeGreen;
                else if (status == "Cancelled") row.DefaultCellStyle.ForeColor = Color.Gray;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Loads the settings fresh at close time, then writes the current window layout into
            // them under the same "queue" key read at startup.
            AppSettings settings = SettingsManager.Load(_dbManager);
            SettingsManager.SaveFormLayout(this, "queue", settings);
        }
    }
}
