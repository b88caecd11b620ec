using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MibeFen.Services;

namespace MibeFen
{
    /// <summary>One shared window showing the current log file (or, before a file exists, the in-memory log lines).</summary>
    public class LogForm : Form
    {
        private static LogForm? _instance;
        public static LogForm Instance => _instance == null || _instance.IsDisposed ? (_instance = new LogForm()) : _instance;

        private readonly TextBox _txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = Color.Black, ForeColor = Color.LimeGreen, Font = new Font("Consolas", 9) };

        private LogForm()
        {
            Text = "Latest Debug Log";
            Size = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_txtLog);
        }

        public void ShowAndScroll()
        {
            string path = FileLogger.CurrentLogFilePath;
            string text;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = reader.ReadToEnd();
            else
                text = string.Join(Environment.NewLine, LogBuffer.GetLogs());
            _txtLog.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (!Visible) Show(); else Activate();
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
        }
    }
}
