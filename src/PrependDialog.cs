using System.Drawing;
using System.Windows.Forms;
using MibeFen.Services;

namespace MibeFen
{
    /// <summary>Confirms and applies alliance based prepends: every account with an alliance gets "SERVER-ALLIANCE-PrependGoals.txt" as its prepend goals file.</summary>
    public class PrependDialog : Form
    {
        public PrependDialog()
        {
            Text = "Set Alliance Based Prepends";
            Size = new Size(460, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;

            var lblText = new Label { Text = "Every account with an alliance gets the prepend goals file\nSERVER-ALLIANCE-PrependGoals.txt (e.g. ss123-ABC-PrependGoals.txt).\nAccounts without an alliance keep theirs.", Location = new Point(20, 20), Size = new Size(410, 60) };
            var btnApply = new Button { Text = "Apply", Location = new Point(20, 100), Size = new Size(190, 35), BackColor = Color.SeaGreen, FlatStyle = FlatStyle.Flat };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(240, 100), Size = new Size(190, 35), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            btnApply.Click += (s, e) =>
            {
                int changed;
                using (var db = new DatabaseManager()) changed = db.SetAlliancePrepends();
                MessageBox.Show(this, $"Alliance prepends set on {changed} accounts.", "Prepends", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { lblText, btnApply, btnCancel });
            CancelButton = btnCancel;
        }
    }
}
