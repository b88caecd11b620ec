using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    /// <summary>Bot route: stores the account, city and hero statistics a bot harvested.</summary>
    public class AccountInfoHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public AccountInfoHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            try
            {
                var payload = JsonSerializer.Deserialize<TcpRequestPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (payload == null || string.IsNullOrWhiteSpace(payload.Server) || string.IsNullOrWhiteSpace(payload.Email))
                    return Task.FromResult(("{\"error\":\"Missing required fields: server or email.\"}", 400, "application/json"));
                _db.ProcessAccountHarvest(payload);
                return Task.FromResult(("{\"success\":\"Account info saved.\"}", 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Bot route: a running bot reports itself; its account row is marked seen and takes the values it sent.</summary>
    public class UpdateHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public UpdateHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            try
            {
                var p = JsonSerializer.Deserialize<TcpRequestPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (p == null || string.IsNullOrWhiteSpace(p.Server) || string.IsNullOrWhiteSpace(p.Email))
                    return Task.FromResult(("{\"error\":\"Missing required fields: server or email.\"}", 400, "application/json"));
                var account = _db.GetAccount(p.Server, p.Email);
                if (account == null)
                    return Task.FromResult(("{\"error\":\"Unknown account.\"}", 404, "application/json"));
                account.LastSeen = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(p.WindowTitle)) account.WindowTitle = p.WindowTitle;
                if (!string.IsNullOrWhiteSpace(p.Lordname)) account.Lordname = p.Lordname;
                if (!string.IsNullOrWhiteSpace(p.Alliance)) account.Alliance = p.Alliance;
                if (!string.IsNullOrWhiteSpace(p.FaceUrl)) account.FaceUrl = p.FaceUrl;
                if (!string.IsNullOrWhiteSpace(p.NEATO_Note)) account.NEATO_Note = p.NEATO_Note;
                _db.UpdateAccount(account);
                return Task.FromResult(("{\"success\":true}", 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Lists the accounts of the main list, without passwords.</summary>
    public class ApiAccountsHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiAccountsHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                var list = _db.GetAllAccounts().Select(a => new
                {
                    id = a.Id, server = a.Server, email = a.Email, lordname = a.Lordname, alliance = a.Alliance, status = a.Status,
                    processId = a.ProcessId, keepAlive = a.KeepAlive, proxy = a.Proxy, autopilot = a.Autopilot, sortOrder = a.SortOrder,
                    notes = a.Notes, windowTitle = a.WindowTitle, lastSeen = a.LastSeen, lastLaunched = a.LastLaunched, additionalArguments = a.AdditionalArguments
                });
                return Task.FromResult((JsonSerializer.Serialize(list), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Deletes an account's harvested record ("server", "email") from the server database.</summary>
    public class ApiAccountsDeleteHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiAccountsDeleteHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    string server = doc.RootElement.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                    string email = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(email))
                        return Task.FromResult(("{\"error\":\"Missing required fields: server or email.\"}", 400, "application/json"));
                    _db.DeleteServerAccount(server, email);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>One account's harvested record and cities (?server=&email=).</summary>
    public class ApiAccountDetailsHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiAccountDetailsHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            string server = context.Request.QueryString["server"] ?? "";
            string email = context.Request.QueryString["email"] ?? "";
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(email))
                return Task.FromResult(("{\"error\":\"Missing server or email parameter\"}", 400, "application/json"));
            try
            {
                var info = _db.GetAccountInfoRecord(server, email);
                if (info == null || info.Count == 0)
                    return Task.FromResult(("{\"error\":\"Account not found.\"}", 404, "application/json"));
                string lord = info.FirstOrDefault(kv => kv.Key.Equals("lordName", StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "";
                var data = new { account = info, cities = _db.GetCitiesForLord(server, lord) };
                return Task.FromResult((JsonSerializer.Serialize(data), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Asks the main window to start the bot of an account ("server", "email").</summary>
    public class ApiStartHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<string, string> _onLaunchRequested;

        public ApiStartHandler(DatabaseManager db, Action<string, string> onLaunchRequested)
        {
            _db = db;
            _onLaunchRequested = onLaunchRequested;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"POST required\"}", 405, "application/json"));
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    string server = doc.RootElement.GetProperty("server").GetString() ?? "";
                    string email = doc.RootElement.GetProperty("email").GetString() ?? "";
                    if (_db.GetAccount(server, email) == null)
                        return Task.FromResult(("{\"error\":\"Unknown account.\"}", 404, "application/json"));
                    _onLaunchRequested(server, email);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
            }
            catch
            {
                return Task.FromResult(("{\"error\":\"Bad Request\"}", 400, "application/json"));
            }
        }
    }

    /// <summary>Stops the running bot of an account ("server", "email") through the main window's monitor, as a manual stop.</summary>
    public class ApiStopHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public ApiStopHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"POST required\"}", 405, "application/json"));
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    string server = doc.RootElement.GetProperty("server").GetString() ?? "";
                    string email = doc.RootElement.GetProperty("email").GetString() ?? "";
                    var account = _db.GetAccount(server, email);
                    if (account == null || !account.ProcessId.HasValue)
                        return Task.FromResult(("{\"error\":\"Process not found or offline.\"}", 404, "application/json"));
                    var monitor = AutomationManager.Monitor;
                    if (monitor == null)
                        return Task.FromResult(("{\"error\":\"The process monitor is not running.\"}", 503, "application/json"));
                    // A manual stop is kept: keep-alive does not start the bot again.
                    monitor.KillProcessById(account.ProcessId.Value, "Manual");
                    _logAction(LogLevel.Info, $"Remote Stop for {email} on {server} via Dashboard.", "API", null);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
            }
            catch
            {
                return Task.FromResult(("{\"error\":\"Bad Request\"}", 400, "application/json"));
            }
        }
    }
}
