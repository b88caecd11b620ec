using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    /// <summary>Bot route: hands the calling bot the next pending command of its server, or an empty object.</summary>
    public class CommandsFetchHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public CommandsFetchHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                var payload = JsonSerializer.Deserialize<TcpRequestPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (payload == null || string.IsNullOrWhiteSpace(payload.Server))
                    return Task.FromResult(("{\"error\":\"Missing server.\"}", 400, "application/json"));
                var command = _db.FetchNextCommand(payload.Server, payload.Email ?? "", payload.Lordname ?? "", payload.Alliance ?? "");
                if (command == null) return Task.FromResult(("{}", 200, "application/json"));
                _logAction(LogLevel.Info, $"[C2] Dispatched command {command.Id} ({command.Action}) to {payload.Lordname} on {payload.Server}.", "Commands", null);
                return Task.FromResult((JsonSerializer.Serialize(command), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Bot route: records how a dispatched command ended ("server", "id", "status", "result").</summary>
    public class CommandsStatusHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public CommandsStatusHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("server", out var server) && root.TryGetProperty("id", out var id) && root.TryGetProperty("status", out var status))
                    {
                        string result = root.TryGetProperty("result", out var r) ? r.ToString() : null;
                        _db.UpdateCommandStatus(server.GetString() ?? "", id.GetInt64(), status.GetString() ?? "", result);
                        _logAction(LogLevel.Debug, $"[C2] Command {id} is now {status}.", "Commands", null);
                        return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                    }
                }
                return Task.FromResult(("{\"error\":\"Missing required fields: server, id or status.\"}", 400, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Queues a command for the bots of a server ("server", "action", "payload", optional "targetScope" and "jobId").</summary>
    public class CommandsSubmitHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public CommandsSubmitHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    var root = doc.RootElement;
                    string server = root.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                    string action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(action))
                        return Task.FromResult(("{\"error\":\"Missing required fields: server or action.\"}", 400, "application/json"));
                    string payload = root.TryGetProperty("payload", out var p) ? (p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.GetRawText()) : "";
                    string scope = root.TryGetProperty("targetScope", out var t) ? t.GetString() ?? "ANY" : "ANY";
                    string jobId = root.TryGetProperty("jobId", out var j) ? j.GetString() : null;
                    _db.QueueCommand(server, scope, action, payload, jobId);
                    _logAction(LogLevel.Info, $"[C2] Queued {action} for {scope} on {server}.", "Commands", null);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Lists the command queue of a server (?server=), newest first.</summary>
    public class CommandsQueueHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public CommandsQueueHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            string server = context.Request.QueryString["server"] ?? "";
            if (string.IsNullOrWhiteSpace(server))
                return Task.FromResult(("{\"error\":\"Missing server parameter\"}", 400, "application/json"));
            try
            {
                var table = _db.ExecuteRawQuery(server, "SELECT * FROM CommandQueue ORDER BY Id DESC LIMIT 500;");
                return Task.FromResult((JsonSerializer.Serialize(HandlerJson.Rows(table)), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Empties the command queue of the server in the POST body.</summary>
    public class ApiCommandsPurgeHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiCommandsPurgeHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    if (doc.RootElement.TryGetProperty("server", out var s) && !string.IsNullOrWhiteSpace(s.GetString()))
                    {
                        _db.PurgeCommandQueue(s.GetString()!);
                        return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                    }
                }
                return Task.FromResult(("{\"error\":\"Missing required field: server.\"}", 400, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    /// <summary>Reads (GET ?server=) and saves (POST) the server's and its alliances' command-and-control settings.</summary>
    public class ApiC2Handler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ApiC2Handler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    using (var doc = JsonDocument.Parse(requestBody))
                    {
                        var root = doc.RootElement;
                        string server = root.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(server))
                            return Task.FromResult(("{\"error\":\"Missing required field: server.\"}", 400, "application/json"));
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        if (root.TryGetProperty("serverConfig", out var sc))
                            _db.SaveServerConfig(server, JsonSerializer.Deserialize<ServerConfig>(sc.GetRawText(), options)!);
                        if (root.TryGetProperty("alliance", out var ac))
                            _db.SaveAllianceConfig(server, JsonSerializer.Deserialize<AllianceConfig>(ac.GetRawText(), options)!);
                        return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                    }
                }
                string name = context.Request.QueryString["server"] ?? "";
                if (string.IsNullOrWhiteSpace(name))
                    return Task.FromResult(("{\"error\":\"Missing server parameter\"}", 400, "application/json"));
                var data = new { serverConfig = _db.GetServerConfig(name), alliances = _db.GetAllianceConfigs(name) };
                return Task.FromResult((JsonSerializer.Serialize(data), 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }

    internal static class HandlerJson
    {
        /// <summary>Each row as a map from column name to value; database nulls become null.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> Rows(DataTable table) =>
            table.Rows.Cast<DataRow>().Select(r => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] == DBNull.Value ? null : r[c])).ToList();
    }
}
