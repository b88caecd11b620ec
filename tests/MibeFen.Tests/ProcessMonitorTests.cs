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

        private static string StandIn => TestEnvironment.StandIn;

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
                string cmdline = "";
                for (int i = 0; i < 50 && !cmdline.Contains("-server"); i++, System.Threading.Thread.Sleep(50)) // the child may not have exec'd yet
                    cmdline = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ');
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

        [Fact]
        public void AutoStartStartsNeverLaunchedKeepAliveAccountsAndAutoStopEndsOnlyTheOthers()
        {
            using (var db = new DatabaseManager())
            {
                var settings = new AppSettings { DefaultExecutablePath = StandIn, EnableAutoStop = true, AutoStopMinutes = 1, LaunchDelayMs = 0 };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us4", Email = "kept@example.com", KeepAlive = true });
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us4", Email = "timed@example.com", KeepAlive = false });
                var kept = db.GetAccount("us4", "kept@example.com");
                var timed = db.GetAccount("us4", "timed@example.com");
                entries.Add(kept);
                entries.Add(timed);

                monitor.PerformMonitoringCycle();
                Assert.NotNull(kept.ProcessId);
                Assert.Null(timed.ProcessId);
                Assert.True(monitor.LaunchProcess(timed));
                int timedPid = timed.ProcessId!.Value;

                kept.InternalSessionStartTime = timed.InternalSessionStartTime = DateTime.Now.AddMinutes(-2);
                monitor.PerformMonitoringCycle();
                Assert.NotNull(kept.ProcessId);
                Assert.Null(timed.ProcessId);
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(timedPid));
                monitor.KillProcessById(kept.ProcessId!.Value);
            }
        }

        [Fact]
        public void AProxyIsNotReusedOnTheSameServerWithinItsCooldown()
        {
            using (var db = new DatabaseManager())
            {
                var settings = new AppSettings { DefaultExecutablePath = StandIn, ProxyCooldownSeconds = 30 };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                db.AddProxy(new ProxyEntry { ProxyAddress = "127.0.0.1:3128" });
                foreach (var (server, email) in new[] { ("us8", "first@example.com"), ("us8", "second@example.com"), ("us9", "other@example.com") })
                {
                    db.AddOrUpdateAccount(new ProcessEntry { Server = server, Email = email, Proxy = true });
                    entries.Add(db.GetAccount(server, email));
                }

                Assert.True(monitor.LaunchProcess(entries[0]));
                Assert.False(monitor.LaunchProcess(entries[1]));
                Assert.Null(entries[1].ProcessId);
                Assert.True(monitor.LaunchProcess(entries[2]));
                Assert.Contains("-proxy \"127.0.0.1:3128\"", entries[2].FullCommandLine);
                monitor.KillProcessById(entries[0].ProcessId!.Value);
                monitor.KillProcessById(entries[2].ProcessId!.Value);
            }
        }

        [Fact]
        public void AutoDetectShowsAHandStartedBotAsRunningAndStopEndsIt()
        {
            using (var db = new DatabaseManager())
            using (var bot = Process.Start(new ProcessStartInfo(StandIn, "-server us31 -username gamma@example.com -password pw3 -title Gamma -note \"two words\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var settings = new AppSettings { DefaultExecutablePath = StandIn, EnableAutoStart = false };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                System.Threading.Thread.Sleep(300);

                Assert.True(monitor.AutoDiscoverRunningAccounts() >= 1);
                var found = entries.Single(e => e.Email == "gamma@example.com");
                Assert.Equal(bot.Id, found.ProcessId);
                Assert.Equal("Running", db.GetAccount(found.Id).Status);
                Assert.Equal(bot.Id, db.GetAccount(found.Id).ProcessId);
                // Neither bash nor the script's path, and a value with a space stays one argument.
                Assert.Equal("-note \"two words\"", found.AdditionalArguments);
                Assert.Equal(StandIn, found.ExecutablePath);

                monitor.KillProcessById(bot.Id);
                Assert.True(bot.WaitForExit(5000));
            }
        }
    }
}
