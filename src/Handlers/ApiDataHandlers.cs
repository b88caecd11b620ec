using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;
using MibeFen.Utilities;

namespace MibeFen.Handlers
{
    /// <summary>Bot route: GET hands out the autopilot script; POST takes a bot's autopilot status line into the live log.</summary>
    public class AutopilotHandler : IRouteHandler
    {
        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod == "GET")
                return Task.FromResult((ScriptTemplates.GetDefaultAutopilotScript(), 200, "text/plain; charset=utf-8"));
            LogBuffer.AddLog($"[Info] [Autopilot] {requestBody}");
            return Task.FromResult(("{\"success\":true}", 200, "application/json"));
        }
    }

    /// <summary>Serves the dashboard page (the same embedded dashboard.html as /SERVER).</summary>
    public class UIDashboardHandler : IRouteHandler
    {
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public UIDashboardHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith("dashboard.html", StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                _logAction(LogLevel.Error, "dashboard.html is missing from the embedded resources.", "UIDashboard", null);
                return Task.FromResult(("<h1>Error: dashboard.html missing from Embedded Resources!</h1>", 500, "text/html; charset=utf-8"));
            }
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                return Task.FromResult((reader.ReadToEnd(), 200, "text/html; charset=utf-8"));
        }
    }

    /// <summary>Scout or battle reports of a server (?server=&type=scouts|battles), favorites first.</summary>
    public class ApiReportsHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiReportsHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            string server = context.Request.QueryString["server"] ?? "";
            if (string.IsNullOrWhiteSpace(server))
                return Task.FromResult(("{\"error\":\"Missing server parameter\"}", 400, "application/json"));
            bool battles = (context.Request.QueryString["type"] ?? "").StartsWith("battle", StringComparison.OrdinalIgnoreCase);
            string sql = battles
                ? "SELECT * FROM BattleReports ORDER BY isFavorite DESC, battleTime DESC LIMIT 1000;"
                : "SELECT * FROM ScoutReports ORDER BY isFavorite DESC, scoutTime DESC LIMIT 1000;";
            try
            {
                return Task.FromResult((JsonSerializer.Serialize(HandlerJson.Rows(_db.ExecuteRawQuery(server, sql))), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>GET lists every scheduled task; POST {"action":"rebuild"} rebuilds the default jobs.</summary>
    public class CronHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public CronHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    using (var doc = JsonDocument.Parse(requestBody))
                    {
                        if (doc.RootElement.TryGetProperty("action", out var a) && a.GetString() == "rebuild")
                        {
                            _db.ResetAndRebuildCronJobs();
                            return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                        }
                    }
                    return Task.FromResult(("{\"error\":\"Unknown action.\"}", 400, "application/json"));
                }
                return Task.FromResult((JsonSerializer.Serialize(_db.GetAllScheduledTasks()), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>The servers the program knows: those of its accounts and those with a server database.</summary>
    public class ApiServersHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiServersHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                var fromFiles = Directory.Exists(AppPaths.Data)
                    ? Directory.GetFiles(AppPaths.Data, "server_*_data.db").Select(f => Path.GetFileName(f)).Select(f => f.Substring(7, f.Length - 7 - "_data.db".Length))
                    : Enumerable.Empty<string>();
                var servers = _db.GetAllAccounts().Select(a => a.Server).Concat(fromFiles)
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList();
                return Task.FromResult((JsonSerializer.Serialize(servers), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>GET returns the settings the program runs with; POST writes the posted values over them and saves.</summary>
    public class ApiSettingsHandler : IRouteHandler
    {
        private readonly AppSettings _appSettings;
        public ApiSettingsHandler(AppSettings appSettings) => _appSettings = appSettings;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    var settings = _appSettings;
                    var posted = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, JsonElement>>(requestBody) ?? new System.Collections.Generic.Dictionary<string, JsonElement>();
                    foreach (var kv in posted)
                    {
                        var prop = typeof(AppSettings).GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (prop == null || !prop.CanWrite) continue;
                        prop.SetValue(settings, JsonSerializer.Deserialize(kv.Value.GetRawText(), prop.PropertyType));
                    }
                    SettingsManager.Save(settings);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
                return Task.FromResult((JsonSerializer.Serialize(_appSettings), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 400, "application/json"));
            }
        }
    }

    /// <summary>GET lists the proxies; POST {"address"} adds one, {"delete": id} removes one.</summary>
    public class ApiProxiesHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiProxiesHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    using (var doc = JsonDocument.Parse(requestBody))
                    {
                        if (doc.RootElement.TryGetProperty("delete", out var id))
                            return Task.FromResult((_db.DeleteProxy(id.GetInt64()) ? "{\"success\":true}" : "{\"error\":\"Not found.\"}", 200, "application/json"));
                        string address = doc.RootElement.TryGetProperty("address", out var a) ? a.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(address))
                            return Task.FromResult(("{\"error\":\"Missing required field: address.\"}", 400, "application/json"));
                        long newId = _db.AddProxy(new ProxyEntry { ProxyAddress = address.Trim() });
                        return Task.FromResult(("{\"success\":true,\"id\":" + newId + "}", 200, "application/json"));
                    }
                }
                return Task.FromResult((JsonSerializer.Serialize(_db.GetAllProxies()), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
