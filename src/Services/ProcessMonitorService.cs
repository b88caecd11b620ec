using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using MibeFen.Models;
using MibeFen.Utilities;

namespace MibeFen.Services
{
    /// <summary>
    /// Starts the bot executable for an account, watches the process of each ProcessEntry
    /// (state, CPU, memory, keep-alive restarts) and stops it.
    /// </summary>
    public class ProcessMonitorService
    {
        private readonly DatabaseManager _db;
        private readonly BindingList<ProcessEntry> _entries;
        private readonly AppSettings _settings;
        private readonly Action<LogLevel, string, string, Exception?> _log;
        private readonly Dictionary<int, (DateTime At, TimeSpan Cpu)> _cpuSamples = new Dictionary<int, (DateTime, TimeSpan)>();
        private readonly object _cycleLock = new object();
        private bool _stopped;

        public ProcessMonitorService(DatabaseManager db, BindingList<ProcessEntry> entries, AppSettings settings, Action<LogLevel, string, string, Exception?> log)
        {
            _db = db;
            _entries = entries;
            _settings = settings;
            _log = log;
        }

        /// <summary>Starts the bot for the account with its arguments, the global ones and a proxy when it uses one.</summary>
        public bool LaunchProcess(ProcessEntry entry, string? proxyAddress = null, bool requestFocus = false)
        {
            string exe = !string.IsNullOrWhiteSpace(entry.ExecutablePath) ? entry.ExecutablePath : _settings.DefaultExecutablePath ?? "";
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                _log(LogLevel.Error, $"Cannot start [{entry.Server}] {entry.Email}: executable '{exe}' not found.", nameof(ProcessMonitorService), null);
                return false;
            }
            if (entry.Proxy && string.IsNullOrWhiteSpace(proxyAddress))
            {
                // A proxy is not reused on the same server within ProxyCooldownSeconds of its last launch there.
                var active = _db.GetAllProxies().Where(p => p.IsActive).ToList();
                var launchers = _entries.Where(e => string.Equals(e.Server, entry.Server, StringComparison.OrdinalIgnoreCase)).Append(entry).ToList();
                proxyAddress = active
                    .Select(p => (Address: p.ProxyAddress, LastUse: launchers.Max(e => e.LastLaunchAttemptTimePerProxy.TryGetValue(p.ProxyAddress, out var t) ? t : DateTime.MinValue)))
                    .Where(p => (DateTime.Now - p.LastUse).TotalSeconds >= _settings.ProxyCooldownSeconds)
                    .OrderBy(p => p.LastUse).FirstOrDefault().Address;
                if (proxyAddress == null && active.Count > 0)
                {
                    _log(LogLevel.Warning, $"Cannot start [{entry.Server}] {entry.Email} yet: every proxy was used on {entry.Server} within the last {_settings.ProxyCooldownSeconds} s.", nameof(ProcessMonitorService), null);
                    return false;
                }
            }

            string args = CommandLineParser.ReconstructCommandLine(entry, proxyAddress, _settings.NEATOKey);
            if (!string.IsNullOrWhiteSpace(_settings.GlobalAdditionalArguments)) args = (args + " " + _settings.GlobalAdditionalArguments).Trim();

            entry.LastLaunchAttemptTime = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(proxyAddress)) entry.LastLaunchAttemptTimePerProxy[proxyAddress] = DateTime.Now;
            try
            {
                var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
                if (process == null) return false;
                entry.ProcessId = process.Id;
                entry.Status = "Running";
                entry.LastLaunched = DateTime.Now;
                entry.LastSeen = DateTime.Now;
                entry.InternalSessionStartTime = DateTime.Now;
                entry.FullCommandLine = $"\"{exe}\" {args}";
                _db.UpdateAccount(entry);
                _log(LogLevel.Info, $"Started [{entry.Server}] {entry.Email} (PID {process.Id}).", nameof(ProcessMonitorService), null);
                return true;
            }
            catch (Exception ex)
            {
                entry.Status = "Stopped";
                _log(LogLevel.Error, $"Failed to start [{entry.Server}] {entry.Email}: {ex.Message}", nameof(ProcessMonitorService), ex);
                return false;
            }
        }

        /// <summary>Ends the process and marks the account that ran it as stopped.</summary>
        public bool KillProcessById(int processId, string reason = "Manual")
        {
            bool killed = false;
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                    killed = true;
                }
            }
            catch (ArgumentException) { } // already gone
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"Could not stop PID {processId}: {ex.Message}", nameof(ProcessMonitorService), ex);
            }
            foreach (var entry in _entries.Where(e => e.ProcessId == processId).ToList())
            {
                MarkStopped(entry);
                // A manual stop is kept: keep-alive does not start the account again until it is started by hand.
                if (reason == "Manual") { entry.Status = "Stopped (Manual)"; _db.UpdateAccount(entry); }
                _log(LogLevel.Info, $"Stopped [{entry.Server}] {entry.Email} ({reason}).", nameof(ProcessMonitorService), null);
            }
            return killed;
        }

        /// <summary>
        /// Checks every account's process, refreshes CPU and memory, stops bots of accounts without
        /// keep-alive after AutoStopMinutes, and starts keep-alive accounts that are not running,
        /// LaunchDelayMs apart.
        /// </summary>
        public void PerformMonitoringCycle()
        {
            lock (_cycleLock)
            {
                bool launched = false;
                foreach (var entry in _entries.ToList())
                {
                    if (entry.ProcessId.HasValue && TryGetLiveProcess(entry.ProcessId.Value, out var process))
                    {
                        using (process)
                        {
                            process.Refresh();
                            entry.MemoryUsage = $"{process.WorkingSet64 / (1024 * 1024)} MB";
                            entry.CpuUsage = $"{SampleCpu(process):0.0}%";
                            if (string.IsNullOrEmpty(entry.Status) || entry.Status.StartsWith("Stopped")) entry.Status = "Running";
                        }
                        // A bot this monitor did not start itself (remote start, discovered) counts from when it is first seen.
                        entry.InternalSessionStartTime ??= DateTime.Now;
                        if (_settings.EnableAutoStop && !entry.KeepAlive && (DateTime.Now - entry.InternalSessionStartTime.Value).TotalMinutes >= _settings.AutoStopMinutes)
                            KillProcessById(entry.ProcessId.Value, "Auto Stop");
                        continue;
                    }
                    if (entry.ProcessId.HasValue)
                    {
                        _log(LogLevel.Warning, $"[{entry.Server}] {entry.Email}: bot process {entry.ProcessId} has ended.", nameof(ProcessMonitorService), null);
                        MarkStopped(entry);
                    }
                    bool cooledDown = !entry.LastLaunchAttemptTime.HasValue || (DateTime.Now - entry.LastLaunchAttemptTime.Value).TotalSeconds >= _settings.ProcessCooldownSeconds;
                    bool paused = MainForm.AutoStartResumeTime.HasValue && DateTime.Now < MainForm.AutoStartResumeTime.Value;
                    if (!_stopped && !paused && entry.KeepAlive && entry.Status != "Stopped (Manual)" && _settings.EnableAutoStart && cooledDown)
                    {
                        if (launched) System.Threading.Thread.Sleep(_settings.LaunchDelayMs);
                        launched = LaunchProcess(entry, null) || launched;
                    }
                }
            }
        }

        public void StopHttpListener() => _stopped = true;

        /// <summary>Adds an account for every running bot that the list lacks; returns how many were added.</summary>
        public int AutoDiscoverRunningAccounts()
        {
            int added = 0;
            foreach (var found in DiscoverRunningBots())
            {
                if (string.IsNullOrWhiteSpace(found.Server) || string.IsNullOrWhiteSpace(found.Email)) continue;
                var account = _entries.FirstOrDefault(e => e.Server.Equals(found.Server, StringComparison.OrdinalIgnoreCase) && e.Email.Equals(found.Email, StringComparison.OrdinalIgnoreCase));
                if (account == null)
                {
                    found.KeepAlive = _settings.DefaultKeepAliveForNew;
                    found.SortOrder = _settings.DefaultSortOrderForNew;
                    _db.AddOrUpdateAccount(found);
                    // The stored row has the Id that UpdateAccount below matches on.
                    account = _db.GetAccount(found.Server, found.Email) ?? found;
                    _entries.Add(account);
                    added++;
                }
                account.ProcessId = found.ProcessId;
                account.Status = "Running";
                _db.UpdateAccount(account);
            }
            return added;
        }

        /// <summary>Takes the executable path and NEATO key from a running bot into the settings, then adds its accounts.</summary>
        public string PerformFullAutoDiscovery()
        {
            var bots = DiscoverRunningBots();
            var first = bots.FirstOrDefault();
            if (first == null) return "No running bot was found.";
            if (!string.IsNullOrWhiteSpace(first.ExecutablePath)) _settings.DefaultExecutablePath = first.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(first.DiscoveredNEATOKeyValue)) _settings.NEATOKey = first.DiscoveredNEATOKeyValue;
            int added = AutoDiscoverRunningAccounts();
            return $"Found {bots.Count} running bot(s), added {added} account(s).";
        }

        private List<ProcessEntry> DiscoverRunningBots()
        {
            var result = new List<ProcessEntry>();
            string exeName = Path.GetFileNameWithoutExtension(_settings.DefaultExecutablePath ?? "");
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string commandLine = ReadCommandLine(process.Id, out string executable);
                    if (string.IsNullOrWhiteSpace(commandLine) || !commandLine.Contains("-server")) continue;
                    if (exeName.Length > 0 && (executable + " " + commandLine).IndexOf(exeName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var entry = CommandLineParser.Parse(commandLine, Path.IsPathRooted(executable) ? executable : null);
                    entry.ProcessId = process.Id;
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// The process's command line. From /proc it is given as WMI gives it on Windows less the executable:
        /// the bot's arguments, with the bot's path as started (the token before its first flag, after any
        /// interpreter such as bash or mono) in executable.
        /// </summary>
        private static string ReadCommandLine(int pid, out string executable)
        {
            executable = "";
            try
            {
                string proc = $"/proc/{pid}/cmdline";
                if (File.Exists(proc))
                {
                    var argv = File.ReadAllText(proc).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    int exe = Math.Max(0, argv.FindIndex(a => a.StartsWith("-")) - 1);
                    if (argv.Count > 0) executable = argv[exe];
                    return string.Join(" ", argv.Skip(exe + 1).Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
                }
                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}"))
                    foreach (var o in searcher.Get()) return o["CommandLine"]?.ToString() ?? "";
            }
            catch { }
            return "";
        }

        private static bool TryGetLiveProcess(int pid, out Process process)
        {
            process = null!;
            try
            {
                process = Process.GetProcessById(pid);
                if (!process.HasExited) return true;
                process.Dispose();
            }
            catch { }
            return false;
        }

        private double SampleCpu(Process process)
        {
            var now = (DateTime.UtcNow, process.TotalProcessorTime);
            double percent = 0;
            if (_cpuSamples.TryGetValue(process.Id, out var last) && now.UtcNow > last.At)
                percent = (now.TotalProcessorTime - last.Cpu).TotalMilliseconds / (now.UtcNow - last.At).TotalMilliseconds / Environment.ProcessorCount * 100;
            _cpuSamples[process.Id] = now;
            return percent;
        }

        private void MarkStopped(ProcessEntry entry)
        {
            if (entry.ProcessId.HasValue) _cpuSamples.Remove(entry.ProcessId.Value);
            entry.ProcessId = null;
            entry.InternalSessionStartTime = null;
            entry.Status = "Stopped";
            entry.CpuUsage = "";
            entry.MemoryUsage = "";
            _db.UpdateAccount(entry);
        }
    }
}
