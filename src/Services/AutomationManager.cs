using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Services
{
    public enum AccountAction { Start, Stop, Restart }

    /// <summary>Runs start, stop and restart requests for many accounts through the main window's ProcessMonitorService.</summary>
    public static class AutomationManager
    {
        private static ProcessMonitorService? _monitor;
        private static IList<ProcessEntry> _entries = new List<ProcessEntry>();

        /// <summary>The main window's monitor, through which the web API stops bots as the grid does.</summary>
        public static ProcessMonitorService? Monitor => _monitor;

        public static void Register(ProcessMonitorService monitor, IList<ProcessEntry> entries)
        {
            _monitor = monitor;
            _entries = entries;
        }

        public static WindowState GetState(string username, string server)
        {
            var entry = _entries.ToList().FirstOrDefault(e => string.Equals(e.Email, username, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Server, server, StringComparison.OrdinalIgnoreCase) && e.ProcessId.HasValue);
            if (entry == null) return WindowState.Stopped;
            try
            {
                using (var p = Process.GetProcessById(entry.ProcessId!.Value)) return p.HasExited ? WindowState.Stopped : WindowState.Running;
            }
            catch (ArgumentException) { return WindowState.Stopped; }
        }

        /// <summary>Works the accounts in order, waiting delaySeconds (or the settings' launch delay when 0) between launches.</summary>
        public static async Task ProcessRequestsAsync(List<ProcessEntry> accounts, AccountAction action, int delaySeconds, AppSettings settings)
        {
            if (_monitor == null) return;
            int delayMs = delaySeconds > 0 ? delaySeconds * 1000 : settings.LaunchDelayMs;
            for (int i = 0; i < accounts.Count; i++)
            {
                var entry = accounts[i];
                bool running = GetState(entry.Email, entry.Server) == WindowState.Running;
                if (action != AccountAction.Start && running) _monitor.KillProcessById(entry.ProcessId!.Value, action.ToString());
                if (action == AccountAction.Restart || (action == AccountAction.Start && !running))
                {
                    _monitor.LaunchProcess(entry);
                    if (i < accounts.Count - 1) await Task.Delay(delayMs);
                }
            }
        }
    }
}
