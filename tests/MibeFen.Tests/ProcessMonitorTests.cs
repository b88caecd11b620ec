using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MibeFen.Models;
using MibeFen.Services;
using Xunit;

namespace MibeFen.Tests
{
    public class ProcessMonitorTests
    {
        static ProcessMonitorTests() => TestEnvironment.Init();

        private static string StandIn => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/fake-bot.sh"));

        [Fact]
        public void AnAccountStartedRunsTheBotAndStoppingItEndsTheProcess()
        {
            using (var db = new DatabaseManager())
            {
                var settings = new AppSettings { DefaultExecutablePath = StandIn, GlobalAdditionalArguments = "-global yes", EnableAutoStart = false };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us2", Email = "runner@example.com" });
                var entry = db.GetAccount("us2", "runner@example.com");
                entries.Add(entry);

                Assert.True(monitor.LaunchProcess(entry, null));
                int pid = entry.ProcessId!.Value;
                Assert.Equal("Running", entry.Status);
                string cmdline = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ');
                Assert.Contains("-server us2", cmdline);
                Assert.Contains("-global yes", cmdline);

                monitor.PerformMonitoringCycle();
                Assert.Equal("Running", entry.Status);
                Assert.EndsWith("MB", entry.MemoryUsage);

                Assert.True(monitor.KillProcessById(pid, "test"));
                Assert.Null(entry.ProcessId);
                Assert.Equal("Stopped", db.GetAccount(entry.Id).Status);
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));

                Assert.True(db.DeleteAccount(entry.Id));
                Assert.DoesNotContain(db.GetAllAccounts(), a => a.Email == "runner@example.com");
            }
        }

        [Fact]
        public void KeepAliveRestartsABotThatDied()
        {
            using (var db = new DatabaseManager())
            {
                var settings = new AppSettings { DefaultExecutablePath = StandIn, ProcessCooldownSeconds = 0 };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us3", Email = "keeper@example.com", KeepAlive = true });
                var entry = db.GetAccount("us3", "keeper@example.com");
                entries.Add(entry);
                Assert.True(monitor.LaunchProcess(entry, null));
                int first = entry.ProcessId!.Value;
                using (var p = Process.GetProcessById(first)) { p.Kill(); p.WaitForExit(5000); }

                monitor.PerformMonitoringCycle();
                Assert.NotNull(entry.ProcessId);
                Assert.NotEqual(first, entry.ProcessId);
                monitor.KillProcessById(entry.ProcessId!.Value, "test");
            }
        }
    }
}
