using System;
using System.IO;
using MibeFen.Controls;
using MibeFen.Models;

namespace MibeFen.Services
{
    public static class FileLogger
    {
        private static readonly object _lock = new object();
        private static string _logFilePath = string.Empty;

        // Default to Info (1) so Debug (0) is filtered out by default
        public static int MinimumLogLevel { get; set; } = 1;

        // Master switch to allow users to disable physical file logging completely
        public static bool EnableFileLogging { get; set; } = true;

        public static string CurrentLogFilePath => _logFilePath;

        public static void Initialize(string filePath)
        {
            _logFilePath = filePath;
        }

        public static void Log(LogLevel level, string message, string source = "System", Exception? ex = null)
        {
            if ((int)level < MinimumLogLevel) return;

            // No log file configured yet: nothing to write to
            if (string.IsNullOrEmpty(_logFilePath)) return;

            lock (_lock)
            {
                try
                {
                    string logMessage = $"[{level}] [{source}] {message}";
                    if (ex != null) logMessage += $" | Exception: {ex.Message}";

                    LogBuffer.AddLog(logMessage);

                    string logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logMessage}{Environment.NewLine}";
                    File.AppendAllText(_logFilePath, logLine);
                }
                catch { } // Swallow all file exceptions so the app never crashes due to logging
            }
        }

        public static void Log(string message)
        {
            // If user prefers zero file logging, this becomes a no-op
            if (!EnableFileLogging) return;
            Log(LogLevel.Info, message);
        }
        public static void CleanOldLogs(int retentionDays = 30)
        {
            try
            {
                var directory = new DirectoryInfo(AppPaths.Logs);

                if (!directory.Exists) return;

                string currentActiveLog = CurrentLogFilePath;

                foreach (FileInfo file in directory.GetFiles("log_*.txt"))
                {
                    // Skip the file currently being written to
                    if (file.FullName.Equals(currentActiveLog, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (file.CreationTime < DateTime.Now.AddDays(-retentionDays))
                    {
                        try { file.Delete(); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
