using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;
using Xunit;

namespace MibeFen.Tests
{
    public class ListenerTests
    {
        static ListenerTests() => TestEnvironment.Init();

        [Fact]
        public async Task TheListenerServesBotRoutesApiRoutesPagesAndDeniesPremiumRoutes()
        {
            using (var db = new DatabaseManager())
            using (var client = new HttpClient { BaseAddress = new Uri("http://localhost:8025/") })
            {
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us5", Email = "web@example.com", KeepAlive = true });
                var settings = new AppSettings { DefaultExecutablePath = TestEnvironment.StandIn, ProcessCooldownSeconds = 0 };
                var entries = new BindingList<ProcessEntry>();
                var monitor = new ProcessMonitorService(db, entries, settings, (l, m, s, e) => { });
                AutomationManager.Register(monitor, entries);
                var listener = new TcpRequestListenerService(db, settings, (l, m, s, e) => { }, (server, email) => { });
                listener.Start();
                try
                {
                    var update = await client.PostAsync("update", new StringContent("{\"server\":\"us5\",\"email\":\"web@example.com\",\"lordname\":\"WebLord\"}", Encoding.UTF8, "application/json"));
                    Assert.Equal(200, (int)update.StatusCode);
                    Assert.Equal("WebLord", db.GetAccount("us5", "web@example.com").Lordname);

                    Assert.Contains("\"us5\"", await client.GetStringAsync("api/servers"));
                    Assert.Contains("web@example.com", await client.GetStringAsync("api/accounts"));

                    string page = await client.GetStringAsync("settings");
                    Assert.Contains("/api/settings", page);

                    // The report viewer page does not write the server's key into its script.
                    settings.NEATOKey = "secret-key";
                    db.SaveRawReports("us5", "web@example.com", "raw");
                    db.SaveParsedScoutReport("us5", "s1234", 0, "1,1", "Lord", "All", 0, 0, 0, 0, 0, "{}", "{}", "Att", "AttCity", "", "City", 0, 0, "{}", "{}", "{}", "{}", "AttAll");
                    string report = await client.GetStringAsync("reports?link=us5_s1234");
                    Assert.Contains("toggleFav", report);
                    Assert.DoesNotContain("secret-key", report);

                    var denied = await client.PostAsync("diplomacy", new StringContent("{\"server\":\"us5\"}", Encoding.UTF8, "application/json"));
                    Assert.Equal(403, (int)denied.StatusCode);

                    // Settings posted to the API change the settings the program runs with.
                    var posted = await client.PostAsync("api/settings", new StringContent("{\"LaunchDelayMs\":4321}", Encoding.UTF8, "application/json"));
                    Assert.Equal(200, (int)posted.StatusCode);
                    Assert.Equal(4321, settings.LaunchDelayMs);

                    // A keep-alive bot stopped through the API stays stopped after a monitoring cycle.
                    var entry = db.GetAccount("us5", "web@example.com");
                    entries.Add(entry);
                    Assert.True(monitor.LaunchProcess(entry));
                    var stop = await client.PostAsync("api/stop", new StringContent("{\"server\":\"us5\",\"email\":\"web@example.com\"}", Encoding.UTF8, "application/json"));
                    Assert.Equal(200, (int)stop.StatusCode);
                    monitor.PerformMonitoringCycle();
                    Assert.Null(entry.ProcessId);
                    Assert.Equal("Stopped (Manual)", db.GetAccount(entry.Id).Status);
                }
                finally { listener.Stop(); }
            }
        }
    }
}
