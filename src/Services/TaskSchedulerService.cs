using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>Windows Task Scheduler entries for the 15-minute watchdog and the daily reboot, made through schtasks.exe.</summary>
    public static class TaskSchedulerService
    {
        public const string KeepAliveTaskName = "NEAT Botfather Watchdog";
        public const string DailyRebootTaskName = "NEAT Botfather Daily Reboot";

        public static bool IsRunningAsAdmin()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The watchdog starts the program with --silent every 15 minutes; a running copy ends the new one.</summary>
        public static bool ToggleKeepAliveTask(bool enable) => enable
            ? RunSchtasks($"/Create /TN \"{KeepAliveTaskName}\" /TR \"\\\"{Application.ExecutablePath}\\\" --silent\" /SC MINUTE /MO 15 /F")
            : RunSchtasks($"/Delete /TN \"{KeepAliveTaskName}\" /F");

        /// <summary>rebootTime is "HH:mm"; the task restarts the PC every day at that time.</summary>
        public static bool ToggleDailyRebootTask(bool enable, string rebootTime) => enable
            ? RunSchtasks($"/Create /TN \"{DailyRebootTaskName}\" /TR \"shutdown /r /f /t 60\" /SC DAILY /ST {rebootTime} /RL HIGHEST /F")
            : RunSchtasks($"/Delete /TN \"{DailyRebootTaskName}\" /F");

        private static bool RunSchtasks(string arguments)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true }))
                {
                    string error = p!.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) FileLogger.Log(LogLevel.Error, $"[TaskScheduler] schtasks {arguments} failed: {error}", nameof(TaskSchedulerService), null);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogLevel.Error, $"[TaskScheduler] schtasks could not run: {ex.Message}", nameof(TaskSchedulerService), ex);
                return false;
            }
        }
    }
}
