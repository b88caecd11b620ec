using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;
using Xunit;

namespace MibeFen.Tests
{
    public class MenuJobTests
    {
        static MenuJobTests() => TestEnvironment.Init();

        private static string Repo => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        [Fact]
        public async Task RestartAllGoesThroughTheAutomationPathAndAManualStopStaysStopped()
        {
            using (var db = new DatabaseManager())
            {
                var settings = new AppSettings { DefaultExecutablePath = TestEnvironment.StandIn, ProcessCooldownSeconds = 0 };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                AutomationManager.Register(monitor, entries);
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us7", Email = "restart@example.com", KeepAlive = true });
                var entry = db.GetAccount("us7", "restart@example.com");
                entries.Add(entry);
                Assert.Equal(WindowState.Stopped, AutomationManager.GetState(entry.Account.username, entry.Account.server));

                Assert.True(monitor.LaunchProcess(entry));
                int first = entry.ProcessId!.Value;
                Assert.Equal(WindowState.Running, AutomationManager.GetState(entry.Account.username, entry.Account.server));
                // The same login on another server is another account: it is not running.
                Assert.Equal(WindowState.Stopped, AutomationManager.GetState(entry.Account.username, "us7b"));
                await AutomationManager.ProcessRequestsAsync(entries.ToList(), AccountAction.Restart, 0, settings);
                Assert.NotEqual(first, entry.ProcessId);
                Assert.Equal(WindowState.Running, AutomationManager.GetState(entry.Account.username, entry.Account.server));

                monitor.KillProcessById(entry.ProcessId!.Value);
                monitor.PerformMonitoringCycle();
                Assert.Null(entry.ProcessId);
                Assert.Equal("Stopped (Manual)", db.GetAccount(entry.Id).Status);
            }
        }

        [Fact]
        public void AlliancePrependsAreSetAndReset()
        {
            using (var db = new DatabaseManager())
            {
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us8", Email = "ally@example.com", Alliance = "ABC" });
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us8", Email = "loner@example.com" });
                db.SetAlliancePrepends();
                Assert.Equal("us8-ABC-PrependGoals.txt", db.GetAccount("us8", "ally@example.com").PrependGoals);
                Assert.True(string.IsNullOrEmpty(db.GetAccount("us8", "loner@example.com").PrependGoals));
                db.ResetPrepends();
                Assert.True(string.IsNullOrEmpty(db.GetAccount("us8", "ally@example.com").PrependGoals));
            }
        }

        [Fact]
        public async Task BackupArchiveHoldsTheDatabase()
        {
            using (var db = new DatabaseManager()) db.AddOrUpdateAccount(new ProcessEntry { Server = "us9", Email = "backup@example.com" });
            await BackupService.CreateSilentBackupAsync(new AppSettings());
            var zip = new DirectoryInfo(AppPaths.Backups).GetFiles("AutoBackup_*.zip").OrderByDescending(f => f.LastWriteTime).First();
            using (var archive = ZipFile.OpenRead(zip.FullName))
                Assert.Contains(archive.Entries, e => e.FullName.EndsWith("MibeFen.db"));
        }

        [Fact]
        public async Task UpdateCheckAgainstTheStandInFindsTheNewerVersion()
        {
            int port = 18000 + new Random().Next(1000);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            _ = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        string file = Path.Combine(Repo, "stubs/update-server", ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                        ctx.Response.StatusCode = File.Exists(file) ? 200 : 404;
                        if (File.Exists(file)) { var bytes = File.ReadAllBytes(file); ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            });
            try
            {
                var settings = new AppSettings { UpdateServerUrl = $"http://localhost:{port}" };
                Assert.True(await UpdateService.CheckForUpdatesAsync(settings, "1.0.0.0"));
                Assert.Equal(new Version(1, 0, 0, 1), UpdateService.LatestStableVersion);
                Assert.Contains("v1.0.0.2", UpdateService.FetchedChangelog);
                Assert.False(await UpdateService.CheckForUpdatesAsync(settings, "1.0.0.1"));
                settings.EnableBetaUpdates = true;
                Assert.True(await UpdateService.CheckForUpdatesAsync(settings, "1.0.0.1"));
            }
            finally { listener.Stop(); }
        }
    }
}
