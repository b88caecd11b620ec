/*
 * Dialog that edits one account record, or builds a new one, and writes it through
 * DatabaseManager. The constructor chooses create or edit mode and builds the working
 * ProcessEntry. It then lays out every control in code, using a running Y coordinate, and copies
 * the entry's fields into them. Save validates the input, copies the control values back onto that
 * same entry (blank text becomes null) and calls AddOrUpdateAccount. The dialog closes with OK
 * only when that call succeeds. Browse handlers fill path boxes from file dialogs, and the styling
 * helpers apply a dark theme with a hand-drawn checkbox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    /// <summary>
    /// Callers read DialogResult after ShowDialog. It is OK only after a successful save, and
    /// Cancel when the user presses the Cancel button or Escape, which is wired through
    /// CancelButton.
    /// </summary>
    public class AccountEditForm : Form
    {
        /// <summary>
        /// The single object that all edits are written into. In edit mode it is the fresh copy
        /// from the database when one exists, otherwise the caller's own instance. Either way,
        /// btnSave_Click mutates it in place before saving.
        /// </summary>
        private readonly ProcessEntry _accountBeingEdited;
        private readonly DatabaseManager _dbManager;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Fixed at construction. It decides the title, whether Server and Email are editable, and
        /// whether btnSave_Click validates and copies those two fields.
        /// </summary>
        private readonly bool _isCreateMode;

        /// <summary>
        /// Disposed in Dispose when non-null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Shows the avatar that LoadAccountData fetches from ImageCache using the entry's Server
        /// and FaceUrl.
        /// </summary>
        private PictureBox _pbFaceIcon = new PictureBox();
        private Label _lblAccountNameUIText = new Label();
        private TextBox _txtWindowTitle = new TextBox();
        private Label _lblServer = new Label();
        private TextBox _txtServer = new TextBox();
        private Label _lblEmail = new Label();
        private TextBox _txtEmail = new TextBox();
        private Label _lblPassword = new Label();
        private TextBox _txtPassword = new TextBox();
        private Label _lblDelay = new Label();
        private TextBox _txtDelay = new TextBox();

        private Label _lblExecutableName = new Label();
        /// <summary>
        /// Has no location and no Controls entry. It serves as a holder for the executable name
        /// shared by LoadAccountData, btnBrowseExecutable_Click and btnSave_Click.
        /// </summary>
        private TextBox _txtExecutableName = new TextBox();
        private Label _lblExecutablePath = new Label();
        private TextBox _txtExecutablePath = new TextBox();
        private Button _btnBrowseExecutable = new Button();

        private Label _lblAdditionalArguments = new Label();
        private TextBox _txtAdditionalArguments = new TextBox();
        private Label _lblSortOrder = new Label();
        /// <summary>
        /// Its range of 0 to 99999 is set in ConfigureAndPlaceControls, before LoadAccountData
        /// clamps the stored SortOrder into it.
        /// </summary>
        private NumericUpDown _numSortOrder = new NumericUpDown();
        private CheckBox _chkKeepAlive = new CheckBox();
        private CheckBox _chkProxy = new CheckBox();
        private Label _lblNotes = new Label();
        private TextBox _txtNotes = new TextBox();

        private Label _lblPrependGoalsPath = new Label();
        private TextBox _txtPrependGoalsPath = new TextBox();
        private Button _btnBrowsePrependGoals = new Button();

        private Label _lblAppendGoalsPath = new Label();
        private TextBox _txtAppendGoalsPath = new TextBox();
        private Button _btnBrowseAppendGoals = new Button();

        private Label _lblRunScriptPath = new Label();
        private TextBox _txtRunScriptPath = new TextBox();
        private Button _btnBrowseRunScript = new Button();

        private Button _btnSave = new Button();
        private Button _btnCancel = new Button();

        /// <summary>
        /// A null accountToEditOrNull selects create mode. initialWindowTitleForNew is used only in
        /// that mode.
        /// </summary>
        public AccountEditForm(ProcessEntry accountToEditOrNull, DatabaseManager dbManager, AppSettings appSettings, string initialWindowTitleForNew = null)
        {
            // Runs first so the base form properties exist. The lines below then override Text and
            // ClientSize, and the layout reads the new ClientSize.Width of 520.
            InitializeComponent();
            _dbManager = dbManager;
            _appSettings = appSettings;
            _isCreateMode = accountToEditOrNull == null;

            if (_isCreateMode)
            {
                this.Text = "Add New Account";
                // New entries take KeepAlive and SortOrder defaults from AppSettings. Server and
                // Email stay unset until Save copies them from the text boxes.
                _accountBeingEdited = new ProcessEntry
                {
                    WindowTitle = initialWindowTitleForNew,
                    KeepAlive = _appSettings.DefaultKeepAliveForNew,
                    SortOrder = _appSettings.DefaultSortOrderForNew,
                    FaceUrl = "images/NEAT.png"
                };
            }
            else
            {
                this.Text = "Edit Account Configuration";
                // Re-reads the record by Id so the dialog edits current database values rather
                // than whatever the caller holds.
                var fetched = _dbManager.GetAccount(accountToEditOrNull.Id);
                if (fetched != null)
                {
                    _accountBeingEdited = fetched;
                }
                else
                {
                    _accountBeingEdited = accountToEditOrNull;
                }

                if (!string.IsNullOrWhiteSpace(_accountBeingEdited.ExecutablePath))
                {
                    _accountBeingEdited.ExecutableName = Path.GetFileName(_accountBeingEdited.ExecutablePath) ?? "NEAT3545.exe";
                }
                else
                {
                    _accountBeingEdited.ExecutableName = Path.GetFileName(_appSettings.DefaultExecutablePath) ?? "NEAT3545.exe";
                }
            }

            this.BackColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            // Only a starting size. ConfigureAndPlaceControls lays out against this width, then
            // resets the height to fit the last row.
            this.ClientSize = new Size(520, 530);
            this.AutoScroll = true;

            // Must run before LoadAccountData, because loading depends on the NumericUpDown limits
            // and on the controls already existing.
            ConfigureAndPlaceControls();
            LoadAccountData();

            // Enter triggers Save and Escape triggers Cancel through these buttons' Click
            // handlers.
            this.AcceptButton = _btnSave;
            this.CancelButton = _btnCancel;
        }

        /// <summary>
        /// Builds the form top to bottom. currentY advances after each row, and most rows place a
        /// label at x=15 and an input at controlX. With a 520-wide client, controlX = 15 + 145 =
        /// 160 and controlWidth = 520 - 160 - 30 = 330.
        /// </summary>
        private void ConfigureAndPlaceControls()
        {
            int formPadding = 15;
            int labelX = formPadding;
            int currentY = formPadding;

            // The bold font is derived from the form font and shared by every label and checkbox
            // styled below.
            Font boldLabelFont = new Font(this.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
            int elementSpacing = 5;
            int yIncrement = 28;

            _pbFaceIcon.Name = "pbFaceIcon";
            _pbFaceIcon.Size = new Size(64, 64);
            _pbFaceIcon.SizeMode = PictureBoxSizeMode.Zoom;
            _pbFaceIcon.BorderStyle = BorderStyle.FixedSingle;
            _pbFaceIcon.Location = new Point(labelX, currentY);
            _pbFaceIcon.TabIndex = 0;
            this.Controls.Add(_pbFaceIcon);

            _lblAccountNameUIText.Text = "Account Name:";
            _lblAccountNameUIText.AutoSize = true;
            StyleLabel(_lblAccountNameUIText, boldLabelFont);
            // Centres the label vertically against the 64-pixel icon and starts it 5 pixels right
            // of the icon, at 15 + 64 + 5 = 84.
            _lblAccountNameUIText.Location = new Point(_pbFaceIcon.Right + elementSpacing, currentY + (_pbFaceIcon.Height - _lblAccountNameUIText.Height) / 2);
            this.Controls.Add(_lblAccountNameUIText);

            _txtWindowTitle.Name = "txtWindowTitle";
            // Stretches the title box from just past the label to the right edge, less 10 for
            // spacing and 15 for padding.
            _txtWindowTitle.Width = (this.ClientSize.Width - _lblAccountNameUIText.Right - elementSpacing * 2 - formPadding);
            _txtWindowTitle.Location = new Point(_lblAccountNameUIText.Right + elementSpacing, _lblAccountNameUIText.Top + (_lblAccountNameUIText.Height - _txtWindowTitle.Height) / 2);
            _txtWindowTitle.TabIndex = 1;
            this.Controls.Add(_txtWindowTitle);

            // The header row occupies 64 pixels plus a 20-pixel gap, so the next row starts at 15
            // + 84 = 99.
            currentY += _pbFaceIcon.Height + 20;

            int controlX = labelX + 145;
            int controlWidth = this.ClientSize.Width - controlX - formPadding * 2;

            _lblServer.Text = "Server:";
            _lblServer.AutoSize = true;
            StyleLabel(_lblServer, boldLabelFont);
            _txtServer.Name = "txtServer";
            _txtServer.Width = controlWidth;
            // Server and Email identify the account, so they can only be typed in create mode.
            // btnSave_Click copies them back only in that mode.
            _txtServer.ReadOnly = !_isCreateMode;
            _txtServer.TabIndex = 2;
            PlaceControlPair(_lblServer, _txtServer, labelX, controlX, ref currentY, yIncrement);

            _lblEmail.Text = "Email (Username):";
            _lblEmail.AutoSize = true;
            StyleLabel(_lblEmail, boldLabelFont);
            _txtEmail.Name = "txtEmail";
            _txtEmail.Width = controlWidth;
            _txtEmail.ReadOnly = !_isCreateMode;
            _txtEmail.TabIndex = 3;
            PlaceControlPair(_lblEmail, _txtEmail, labelX, controlX, ref currentY, yIncrement);

            _lblPassword.Text = "Password:";
            _lblPassword.AutoSize = true;
            StyleLabel(_lblPassword, boldLabelFont);
            _txtPassword.Name = "txtPassword";
            _txtPassword.Width = controlWidth;
            _txtPassword.TabIndex = 4;
            PlaceControlPair(_lblPassword, _txtPassword, labelX, controlX, ref currentY, yIncrement);

            _lblDelay.Text = "Delay:";
            _lblDelay.AutoSize = true;
            StyleLabel(_lblDelay, boldLabelFont);
            _txtDelay.Name = "txtDelay";
            _txtDelay.Width = 100;
            _txtDelay.TabIndex = 5;
            PlaceControlPair(_lblDelay, _txtDelay, labelX, controlX, ref currentY, yIncrement);

            _lblExecutablePath.Text = "Exec Path:";
            _lblExecutablePath.AutoSize = true;
            StyleLabel(_lblExecutablePath, boldLabelFont);
            _txtExecutablePath.Name = "txtExecutablePath";
            // Path boxes are 35 narrower than controlWidth, leaving room for the 30-wide browse
            // button plus a 5-pixel gap. For example, the box spans 160 to 455 and the button 460
            // to 490, leaving a 30-pixel right margin.
            _txtExecutablePath.Width = controlWidth - 35;
            _txtExecutablePath.TabIndex = 6;
            _btnBrowseExecutable.Name = "btnBrowseExecutable";
            _btnBrowseExecutable.Text = "...";
            _btnBrowseExecutable.Size = new Size(30, _txtExecutablePath.Height + 2);
            _btnBrowseExecutable.TabIndex = 7;
            _btnBrowseExecutable.Click += new EventHandler(btnBrowseExecutable_Click);
            StyleButton(_btnBrowseExecutable);
            PlaceControlPairWithButton(_lblExecutablePath, _txtExecutablePath, _btnBrowseExecutable, labelX, controlX, ref currentY, yIncrement);

            _lblPrependGoalsPath.Text = "Prepend Goals File:";
            _lblPrependGoalsPath.AutoSize = true;
            StyleLabel(_lblPrependGoalsPath, boldLabelFont);
            _txtPrependGoalsPath.Name = "txtPrependGoalsPath";
            _txtPrependGoalsPath.Width = controlWidth - 35;
            _txtPrependGoalsPath.TabIndex = 8;

            _btnBrowsePrependGoals.Name = "btnBrowsePrependGoals";
            _btnBrowsePrependGoals.Text = "...";
            _btnBrowsePrependGoals.Size = new Size(30, _txtPrependGoalsPath.Height + 2);
            _btnBrowsePrependGoals.TabIndex = 9;
            // Removing the handler before adding it means a repeated run of this method leaves one
            // subscription instead of two.
            _btnBrowsePrependGoals.Click -= new EventHandler(BtnBrowsePrependGoals_Click);
            _btnBrowsePrependGoals.Click += new EventHandler(BtnBrowsePrependGoals_Click);
            StyleButton(_btnBrowsePrependGoals);
            PlaceControlPairWithButton(_lblPrependGoalsPath, _txtPrependGoalsPath, _btnBrowsePrependGoals, labelX, controlX, ref currentY, yIncrement);

            _lblAppendGoalsPath.Text = "Append Goals File:";
            _lblAppendGoalsPath.AutoSize = true;
            StyleLabel(_lblAppendGoalsPath, boldLabelFont);
            _txtAppendGoalsPath.Name = "txtAppendGoalsPath";
            _txtAppendGoalsPath.Width = controlWidth - 35;
            _txtAppendGoalsPath.TabIndex = 10;

            _btnBrowseAppendGoals.Name = "btnBrowseAppendGoals";
            _btnBrowseAppendGoals.Text = "...";
            _btnBrowseAppendGoals.Size = new Size(30, _txtAppendGoalsPath.Height + 2);
            _btnBrowseAppendGoals.TabIndex = 11;
            _btnBrowseAppendGoals.Click -= new EventHandler(BtnBrowseAppendGoals_Click);
            _btnBrowseAppendGoals.Click += new EventHandler(BtnBrowseAppendGoals_Click);
            StyleButton(_btnBrowseAppendGoals);
            PlaceControlPairWithButton(_lblAppendGoalsPath, _txtAppendGoalsPath, _btnBrowseAppendGoals, labelX, controlX, ref currentY, yIncrement);

            _lblRunScriptPath.Text = "Run Script File:";
            _lblRunScriptPath.AutoSize = true;
            StyleLabel(_lblRunScriptPath, boldLabelFont);
            _txtRunScriptPath.Name = "txtRunScriptPath";
            _txtRunScriptPath.Width = controlWidth - 35;
            _txtRunScriptPath.TabIndex = 12;

            _btnBrowseRunScript.Name = "btnBrowseRunScript";
            _btnBrowseRunScript.Text = "...";
            _btnBrowseRunScript.Size = new Size(30, _txtRunScriptPath.Height + 2);
            _btnBrowseRunScript.TabIndex = 13;
            _btnBrowseRunScript.Click -= new EventHandler(BtnBrowseRunScript_Click);
            _btnBrowseRunScript.Click += new EventHandler(BtnBrowseRunScript_Click);
            StyleButton(_btnBrowseRunScript);
            PlaceControlPairWithButton(_lblRunScriptPath, _txtRunScriptPath, _btnBrowseRunScript, labelX, controlX, ref currentY, yIncrement);

            _lblAdditionalArguments.Text = "Additional Args:";
            _lblAdditionalArguments.AutoSize = true;
            StyleLabel(_lblAdditionalArguments, boldLabelFont);
            _txtAdditionalArguments.Name = "txtAdditionalArguments";
            _txtAdditionalArguments.Width = controlWidth;
            _txtAdditionalArguments.Height = 60;
            _txtAdditionalArguments.Multiline = true;
            _txtAdditionalArguments.ScrollBars = ScrollBars.Vertical;
            _txtAdditionalArguments.TabIndex = 12;
            // A multiline box needs a taller row, so the step passed in is its height plus the
            // normal leading. With a 13-pixel font the row advances 60 + (28 - 13) + 5 = 80.
            PlaceControlPair(_lblAdditionalArguments, _txtAdditionalArguments, labelX, controlX, ref currentY, _txtAdditionalArguments.Height + (yIncrement - _txtAdditionalArguments.Font.Height));

            _lblSortOrder.Text = "Sort Order:";
            _lblSortOrder.AutoSize = true;
            StyleLabel(_lblSortOrder, boldLabelFont);
            _numSortOrder.Name = "numSortOrder";
            _numSortOrder.Width = 100;
            _numSortOrder.Minimum = 0;
            _numSortOrder.Maximum = 99999;
            _numSortOrder.TabIndex = 13;
            PlaceControlPair(_lblSortOrder, _numSortOrder, labelX, controlX, ref currentY, yIncrement);

            _lblNotes.Text = "Notes:";
            _lblNotes.AutoSize = true;
            StyleLabel(_lblNotes, boldLabelFont);
            _txtNotes.Name = "txtNotes";
            _txtNotes.Width = controlWidth;
            _txtNotes.Height = 40;
            _txtNotes.Multiline = true;
            _txtNotes.ScrollBars = ScrollBars.Vertical;
            _txtNotes.TabIndex = 14;
            PlaceControlPair(_lblNotes, _txtNotes, labelX, controlX, ref currentY, _txtNotes.Height + (yIncrement - _txtNotes.Font.Height));

            // An extra 5 pixels of gap before the checkboxes. The first checkbox row then advances
            // a fixed 23 instead of 28.
            currentY += 5;
            _chkKeepAlive.Name = "chkKeepAlive";
            _chkKeepAlive.Text = "Keep Account Online";
            _chkKeepAlive.AutoSize = true;
            _chkKeepAlive.TabIndex = 15;
            StyleCheckBox(_chkKeepAlive, boldLabelFont);
            PlaceControl(_chkKeepAlive, controlX, ref currentY, 23);

            _chkProxy.Name = "chkProxy";
            _chkProxy.Text = "Use Proxy for this Account";
            _chkProxy.AutoSize = true;
            _chkProxy.TabIndex = 16;
            StyleCheckBox(_chkProxy, boldLabelFont);
            PlaceControl(_chkProxy, controlX, ref currentY, yIncrement);

            currentY += 10;
            _btnSave.Name = "btnSave";
            _btnSave.Text = "Save";
            _btnSave.Width = 80;
            _btnSave.Height = 30;
            _btnSave.TabIndex = 17;
            StyleButton(_btnSave);

            _btnCancel.Name = "btnCancel";
            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 80;
            _btnCancel.Height = 30;
            _btnCancel.TabIndex = 18;
            StyleButton(_btnCancel);

            // The buttons are right-aligned: Cancel sits at 520 - 80 - 15 = 425 and Save at 425 -
            // 80 - 10 = 335, both on the final row.
            _btnCancel.Location = new Point(this.ClientSize.Width - _btnCancel.Width - formPadding, currentY);
            _btnSave.Location = new Point(_btnCancel.Left - _btnSave.Width - 10, currentY);
            _btnSave.Click += new EventHandler(btnSave_Click);
            _btnCancel.Click += new EventHandler(btnCancel_Click);
            this.Controls.Add(_btnSave);
            this.Controls.Add(_btnCancel);

            // Input styling comes after all placement, so every box and the NumericUpDown get the
            // same colours and borders.
            StyleInput(_txtWindowTitle);
            StyleInput(_txtServer);
            StyleInput(_txtEmail);
            StyleInput(_txtPassword);
            StyleInput(_txtDelay);
            StyleInput(_txtExecutablePath);
            StyleInput(_txtPrependGoalsPath);
            StyleInput(_txtAppendGoalsPath);
            StyleInput(_txtRunScriptPath);
            StyleInput(_txtAdditionalArguments);
            StyleInput(_numSortOrder);
            StyleInput(_txtNotes);

            // Shrinks or grows the client height so the button row plus bottom padding is the last
            // thing shown. AutoScroll handles any overflow.
            this.ClientSize = new Size(this.ClientSize.Width, currentY + _btnSave.Height + formPadding);
        }

        #region UI Styling Helpers
        private void StyleLabel(Label lbl, Font font)
        {
            lbl.ForeColor = Color.White;
            lbl.Font = font;
        }

        /// <summary>
        /// Keeps the CheckBox behaviour but replaces its look. The Paint handler runs after the
        /// default drawing and clears it with the parent's background, or black when there is no
        /// parent.
        /// </summary>
        private void StyleCheckBox(CheckBox chk, Font font)
        {
            chk.ForeColor = Color.White;
            chk.Font = font;
            chk.AutoSize = true;
            chk.Cursor = Cursors.Hand;
            chk.Paint += (s, e) =>
            {
                e.Graphics.Clear(chk.Parent?.BackColor ?? Color.Black);
                int boxSize = 14;
                // A 14-pixel box is vertically centred in the control. The tick is two lime-green
                // strokes inside it, drawn only when Checked is true.
                Rectangle boxRect = new Rectangle(0, (chk.Height - boxSize) / 2, boxSize, boxSize);
                e.Graphics.FillRectangle(Brushes.Black, boxRect);
                e.Graphics.DrawRectangle(Pens.White, boxRect);
                if (chk.Checked)
                {
                    using (Pen checkPen = new Pen(Color.LimeGreen, 2.5f))
                    {
                        e.Graphics.DrawLine(checkPen, boxRect.X + 3, boxRect.Y + 7, boxRect.X + 6, boxRect.Y + 11);
                        e.Graphics.DrawLine(checkPen, boxRect.X + 6, boxRect.Y + 11, boxRect.X + 12, boxRect.Y + 3);
                    }
                }
                // Text starts 6 pixels right of the box, at x=20, and is centred vertically by
                // font height.
                TextRenderer.DrawText(e.Graphics, chk.Text ?? "", chk.Font, new Point(boxSize + 6, (chk.Height - chk.Font.Height) / 2), chk.ForeColor);
            };
        }

        /// <summary>
        /// TextBox and NumericUpDown both get a flat single border. The NumericUpDown also centres
        /// its number.
        /// </summary>
        private void StyleInput(Control ctrl)
        {
            ctrl.BackColor = Color.FromArgb(40, 40, 40);
            ctrl.ForeColor = Color.LimeGreen;
            if (ctrl is TextBox tb)
            {
                tb.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (ctrl is NumericUpDown nud)
            {
                nud.BorderStyle = BorderStyle.FixedSingle;
                nud.TextAlign = HorizontalAlignment.Center;
            }
        }

        private void StyleButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.Gray;
            btn.ForeColor = Color.White;
            btn.BackColor = Color.FromArgb(64, 64, 64);
        }

        /// <summary>
        /// Puts the label, path box and button on one row, centring the label and button against
        /// the box. The advance simplifies to yIncrement + 5, so a normal row moves 28 + 5 = 33
        /// pixels regardless of the control heights.
        /// </summary>
        private void PlaceControlPairWithButton(Label label, TextBox mainControl, Button button, int labelX, int controlX, ref int currentY, int yIncrement)
        {
            label.Location = new Point(labelX, currentY + (mainControl.Height - label.Height) / 2);
            mainControl.Location = new Point(controlX, currentY);
            button.Location = new Point(mainControl.Right + 5, currentY + (mainControl.Height - button.Height) / 2);
            this.Controls.Add(label);
            this.Controls.Add(mainControl);
            this.Controls.Add(button);
            currentY += Math.Max(mainControl.Height, label.Height) + (yIncrement - Math.Max(mainControl.Height, label.Height)) + 5;
        }

        /// <summary>
        /// Same placement as the button variant without the button. The label-height guard cancels
        /// out in the sum, so currentY always advances by yIncrement + 5. Callers pass a larger
        /// yIncrement for tall controls.
        /// </summary>
        private void PlaceControlPair(Label label, Control control, int labelX, int controlX, ref int currentY, int yIncrement)
        {
            label.Location = new Point(labelX, currentY + (control.Height - label.Height) / 2);
            control.Location = new Point(controlX, currentY);
            this.Controls.Add(label);
            this.Controls.Add(control);
            currentY += Math.Max(control.Height, label.Height > 0 ? label.Height : control.Height) + (yIncrement - Math.Max(control.Height, label.Height > 0 ? label.Height : control.Height)) + 5;
        }
        /// <summary>
        /// Used for rows with no label. Here the advance is exactly yIncrement, with no extra 5.
        /// </summary>
        private void PlaceControl(Control control, int controlX, ref int currentY, int yIncrement)
        {
            control.Location = new Point(controlX, currentY);
            this.Controls.Add(control);
            currentY += yIncrement;
        }
        #endregion

        /// <summary>
        /// Copies every stored field into its control. SortOrder is clamped first because setting
        /// Value outside Minimum and Maximum throws. For example, a stored -3 shows as 0 and 150000
        /// shows as 99999.
        /// </summary>
        private void LoadAccountData()
        {
            if (_accountBeingEdited == null) return;

            _txtServer.Text = _accountBeingEdited.Server;
            _txtEmail.Text = _accountBeingEdited.Email;
            _txtWindowTitle.Text = _accountBeingEdited.WindowTitle;
            _txtPassword.Text = _accountBeingEdited.Password;
            _txtDelay.Text = _accountBeingEdited.Delay;
            _txtExecutableName.Text = _accountBeingEdited.ExecutableName;
            _txtExecutablePath.Text = _accountBeingEdited.ExecutablePath;
            _txtAdditionalArguments.Text = _accountBeingEdited.AdditionalArguments;
            _numSortOrder.Value = Clamp((decimal)_accountBeingEdited.SortOrder, _numSortOrder.Minimum, _numSortOrder.Maximum);
            _chkKeepAlive.Checked = _accountBeingEdited.KeepAlive;
            _chkProxy.Checked = _accountBeingEdited.Proxy;
            _txtNotes.Text = _accountBeingEdited.Notes;
            _txtPrependGoalsPath.Text = _accountBeingEdited.PrependGoals;
            _txtAppendGoalsPath.Text = _accountBeingEdited.AppendGoals;
            _txtRunScriptPath.Text = _accountBeingEdited.RunScriptPath;
            // The delayed refresh re-queries the cache rather than receiving an image. It passes
            // null as the callback, so the re-query requests no further notification.
            Action showAvatar = () => _pbFaceIcon.Image = ImageCache.GetAvatar(_accountBeingEdited.Server, _accountBeingEdited.FaceUrl, null);
            // Whatever GetAvatar returns now is shown at once. The lambda given to it handles a
            // later update.
            _pbFaceIcon.Image = ImageCache.GetAvatar(_accountBeingEdited.Server, _accountBeingEdited.FaceUrl, () => {
                // Before the handle exists the assignment waits for HandleCreated; otherwise
                // BeginInvoke posts it to the thread that owns the form's handle, and a handle
                // destroyed meanwhile makes it throw, which is caught.
                if (!IsHandleCreated) HandleCreated += (s, e) => showAvatar();
                // When the handle did not exist yet, the check below is false, so only the
                // HandleCreated subscription updates the picture.
                try
                {
                    if (IsHandleCreated && !IsDisposed) BeginInvoke(showAvatar);
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Validates first, so an early return leaves the entry untouched. After validation the
        /// control values are written onto the entry before saving.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            if (_accountBeingEdited == null || _dbManager == null) return;

            if (_isCreateMode)
            {
                // Create mode requires Server and Email, since they cannot be changed after
                // creation. A whitespace-only value counts as empty.
                if (string.IsNullOrWhiteSpace(_txtServer.Text))
                {
                    MessageBox.Show("Server cannot be empty for a new account.", "Validation Error");
                    _txtServer.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(_txtEmail.Text))
                {
                    MessageBox.Show("Email (Username) cannot be empty for a new account.", "Validation Error");
                    _txtEmail.Focus();
                    return;
                }
                _accountBeingEdited.Server = _txtServer.Text;
                _accountBeingEdited.Email = _txtEmail.Text;
            }

            // Decides the executable name: a non-blank path wins with its file name; otherwise a
            // name already held is kept; otherwise the name comes from DefaultExecutablePath. For
            // example, a path ending in a file name gives that name.
            if (!string.IsNullOrWhiteSpace(_txtExecutablePath.Text))
            {
                _txtExecutableName.Text = Path.GetFileName(_txtExecutablePath.Text);
            }
            else if (string.IsNullOrWhiteSpace(_txtExecutableName.Text))
            {
                _txtExecutableName.Text = Path.GetFileName(_appSettings.DefaultExecutablePath) ?? "NEAT3545.exe";
            }

            if (string.IsNullOrWhiteSpace(_txtExecutableName.Text))
            {
                MessageBox.Show("Executable Name cannot be empty.", "Validation Error");
                _txtExecutableName.Focus();
                return;
            }

            // Whitespace-only input becomes null. WindowTitle and the path fields are also
            // trimmed, while password, delay, arguments and notes keep their spacing.
            _accountBeingEdited.WindowTitle = string.IsNullOrWhiteSpace(_txtWindowTitle.Text) ? null : _txtWindowTitle.Text.Trim();
            _accountBeingEdited.Password = string.IsNullOrWhiteSpace(_txtPassword.Text) ? null : _txtPassword.Text;
            _accountBeingEdited.Delay = string.IsNullOrWhiteSpace(_txtDelay.Text) ? null : _txtDelay.Text;
            _accountBeingEdited.ExecutableName = _txtExecutableName.Text;
            _accountBeingEdited.ExecutablePath = string.IsNullOrWhiteSpace(_txtExecutablePath.Text) ? null : _txtExecutablePath.Text.Trim();
            _accountBeingEdited.AdditionalArguments = string.IsNullOrWhiteSpace(_txtAdditionalArguments.Text) ? null : _txtAdditionalArguments.Text;
            // The NumericUpDown limits keep this value between 0 and 99999, so the int cast cannot
            // overflow.
            _accountBeingEdited.SortOrder = (int)_numSortOrder.Value;
            _accountBeingEdited.KeepAlive = _chkKeepAlive.Checked;
            _accountBeingEdited.Proxy = _chkProxy.Checked;
            _accountBeingEdited.Notes = string.IsNullOrWhiteSpace(_txtNotes.Text) ? null : _txtNotes.Text;
            _accountBeingEdited.PrependGoals = string.IsNullOrWhiteSpace(_txtPrependGoalsPath.Text) ? null : _txtPrependGoalsPath.Text.Trim();
            _accountBeingEdited.AppendGoals = string.IsNullOrWhiteSpace(_txtAppendGoalsPath.Text) ? null : _txtAppendGoalsPath.Text.Trim();
            _accountBeingEdited.RunScriptPath = string.IsNullOrWhiteSpace(_txtRunScriptPath.Text) ? null : _txtRunScriptPath.Text.Trim();

            try
            {
                // AddOrUpdateAccount is given the same object in both modes. The dialog closes
                // with OK only if the call returns without throwing.
                _dbManager.AddOrUpdateAccount(_accountBeingEdited);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure the form stays open. The values already copied remain on the entry,
                // so pressing Save again resends them.
                MessageBox.Show("Error saving account: " + ex.Message, "Error");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Seeds the dialog from the current path only when that file exists. Otherwise it falls
        /// back to prefilling the held executable name. Choosing a file updates both the path and
        /// the name.
        /// </summary>
        private void btnBrowseExecutable_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*";
                openFileDialog.Title = "Select Executable File";

                if (!string.IsNullOrWhiteSpace(_txtExecutablePath.Text) && File.Exists(_txtExecutablePath.Text))
                {
                    try
                    {
                        // GetDirectoryName can throw on malformed paths. The failure is swallowed
                        // so the dialog still opens without a starting folder.
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(_txtExecutablePath.Text);
                    }
                    catch { /* Ignore potential exceptions from invalid path characters */ }
                    openFileDialog.FileName = Path.GetFileName(_txtExecutablePath.Text);
                }
                else if (!string.IsNullOrWhiteSpace(_txtExecutableName.Text))
                {
                    openFileDialog.FileName = _txtExecutableName.Text;
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _txtExecutablePath.Text = openFileDialog.FileName;
                    _txtExecutableName.Text = Path.GetFileName(openFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// The goals and script browse handlers share one pattern. CheckFileExists and
        /// CheckPathExists make the dialog accept only existing files, and any text in the box
        /// seeds the folder and name.
        /// </summary>
        private void BtnBrowsePrependGoals_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                openFileDialog.Title = "Select Prepend Goals File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.CheckPathExists = true;

                if (!string.IsNullOrWhiteSpace(_txtPrependGoalsPath.Text))
                {
                    try
                    {
                        // Any exception while deriving the folder or name is ignored, so the
                        // dialog still opens with its defaults.
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(_txtPrependGoalsPath.Text);
                        openFileDialog.FileName = Path.GetFileName(_txtPrependGoalsPath.Text);
                    }
                    catch { }
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Only the box text changes here. The entry's PrependGoals is updated when
                    // Save runs.
                    _txtPrependGoalsPath.Text = openFileDialog.FileName;
                }
            }
        }

        private void BtnBrowseAppendGoals_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                openFileDialog.Title = "Select Append Goals File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.CheckPathExists = true;

                if (!string.IsNullOrWhiteSpace(_txtAppendGoalsPath.Text))
                {
                    try
                    {
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(_txtAppendGoalsPath.Text);
                        openFileDialog.FileName = Path.GetFileName(_txtAppendGoalsPath.Text);
                    }
                    catch { }
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // As with prepend goals, the stored AppendGoals changes only on Save.
                    _txtAppendGoalsPath.Text = openFileDialog.FileName;
                }
            }
        }

        private void BtnBrowseRunScript_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                // The filter lists .txt and .neat together, plus an all-files option.
                openFileDialog.Filter = "Text/Script files (*.txt;*.neat)|*.txt;*.neat|All files (*.*)|*.*";
                openFileDialog.Title = "Select Run Script File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.CheckPathExists = true;

                if (!string.IsNullOrWhiteSpace(_txtRunScriptPath.Text))
                {
                    try
                    {
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(_txtRunScriptPath.Text);
                        openFileDialog.FileName = Path.GetFileName(_txtRunScriptPath.Text);
                    }
                    catch { }
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // The stored RunScriptPath is updated later, trimmed, by btnSave_Click.
                    _txtRunScriptPath.Text = openFileDialog.FileName;
                }
            }
        }

        /// <summary>
        /// Returns min when value compares below it and max when above. Equal values come back
        /// unchanged, so Clamp(5, 0, 10) is 5 and Clamp(12, 0, 10) is 10.
        /// </summary>
        private T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }
        /// <summary>
        /// Same rule as Clamp, using DateTime comparison operators.
        /// </summary>
        private DateTime ClampDate(DateTime value, DateTime min, DateTime max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Disposes the component container only on an explicit dispose. The base Form call then
        /// disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets base form properties, including font-based autoscaling from a 6 by 13 reference
        /// size. The constructor later replaces the size and the title.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "AccountEditForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Edit Account";
            this.ResumeLayout(false);
        }
    }
}
