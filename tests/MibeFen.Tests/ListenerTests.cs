using System;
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
                db.AddOrUpdateAccount(new ProcessEntry { Server = "us5", Email = "web@example.com" });
                var listener = new TcpRequestListenerService(db, new AppSettings(), (l, m, s, e) => { }, (server, email) => { });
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

                    var denied = await client.PostAsync("diplomacy", new StringContent("{\"server\":\"us5\"}", Encoding.UTF8, "application/json"));
                    Assert.Equal(403, (int)denied.StatusCode);
                }
                finally { listener.Stop(); }
            }
        }
    }
}
