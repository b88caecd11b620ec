/*
 * Builds a small, fixed-size dark dialog that shows a status line above an animated progress bar,
 * and lets any thread change that status text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MibeFen
{
    public class BackupProgressForm : Form
    {
        public ProgressBar ProgressBar = new ProgressBar();
        public Label StatusLabel = new Label();

        public BackupProgressForm(string title)
        {
            Text = title;
            Size = new Size(400, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;

            StatusLabel.Text = "Preparing backup...";
            StatusLabel.Location = new Point(20, 20);
            StatusLabel.AutoSize = true;

            ProgressBar.Location = new Point(20, 50);
            ProgressBar.Size = new Size(340, 23);
            // Marquee style animates without end, so the bar shows activity rather than how much
            // is done.
            ProgressBar.Style = ProgressBarStyle.Marquee;

            Controls.Add(StatusLabel);
            Controls.Add(ProgressBar);
        }

        /// <summary>
        /// When called off the UI thread, the label change goes through Invoke, which waits until
        /// the UI thread has run it; otherwise the text is set directly.
        /// </summary>
        public void UpdateStatus(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new System.Action(() => 
                {
                    StatusLabel.Text = text;
                }));
            }
            else
            {
                StatusLabel.Text = text;
            }
        }
    }
}
