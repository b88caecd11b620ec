using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class MaintenanceHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public MaintenanceHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8"));

            try
            {
                using var doc = JsonDocument.Parse(requestBody);
                var root = doc.RootElement;

                if (!root.TryGetProperty("server", out var serverProp))
                    return Task.FromResult(("{\"error\":\"Missing 'server' parameter in JSON.\"}", 400, "application/json; charset=utf-8"));
                
                string serverName = serverProp.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(serverName))
                    return Task.FromResult(("{\"error\":\"Missing 'server' parameter in JSON.\"}", 400, "application/json; charset=utf-8"));

                if (root.TryGetProperty("maintenanceStart", out var maintTimeProp) && maintTimeProp.GetInt64() > 0)
                {
                    long maintTimeStr = maintTimeProp.GetInt64();
                    
                    Task.Run(() =>
                    {
                        _db.UpdateServerMaintenanceTime(serverName, maintTimeStr);
                    });
                    
                    _logAction(LogLevel.Info, $"[C2] Server Boss reported {serverName} entered maintenance mode.", "TcpListener", null);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json; charset=utf-8"));
                }
                else
                {
                    var config = _db.GetServerConfig(serverName);
                    long lastMaintTime = config.LastMaintenanceTime.HasValue 
                        ? new DateTimeOffset(config.LastMaintenanceTime.Value).ToUnixTimeMilliseconds() 
                        : 0;

                    _logAction(LogLevel.Debug, $"[API] Served maintenance time for {serverName}.", "TcpListener", null);
                    return Task.FromResult((
                        JsonSerializer.Serialize(new { success = true, server = serverName, lastMaintenanceTime = lastMaintTime }),
                        200,
                        "application/json; charset=utf-8"
                    ));
                }
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"Failed to parse maintenance payload: {ex.Message}", "TcpListener", ex);
                return Task.FromResult((JsonSerializer.Serialize(new { error = "Invalid JSON: " + ex.Message }), 400, "application/json; charset=utf-8"));
            }
        }
    }
}
