using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class MapHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public MapHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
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

                if (root.TryGetProperty("Cas", out var casProp) && casProp.ValueKind == JsonValueKind.Array)
                {
                    string server = root.TryGetProperty("Server", out var serverProp) ? serverProp.GetString() ?? "" : "";
                    int state = root.TryGetProperty("State", out var stateProp) ? stateProp.GetInt32() : 0;
                    
                    int chunkIndex = root.TryGetProperty("chunkIndex", out var cIdxProp) ? cIdxProp.GetInt32() : 1;
                    int totalChunks = root.TryGetProperty("totalChunks", out var tChunkProp) ? tChunkProp.GetInt32() : 1;

                    string casRaw = casProp.GetRawText();

                    Task.Run(() =>
                    {
                        _db.ProcessStateScanChunkBuffered(server, state, casRaw, chunkIndex, totalChunks);
                    });

                    return Task.FromResult(("{\"success\":\"State Chunk buffered.\"}", 200, "application/json; charset=utf-8"));
                }

                if (root.TryGetProperty("Fields", out var fieldsProp) && fieldsProp.ValueKind == JsonValueKind.Array)
                {
                    var payload = JsonSerializer.Deserialize<MapPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (payload != null)
                    {
                        Task.Run(() => 
                        {
                            _db.ProcessMapData(payload);
                        });
                        return Task.FromResult(("{\"success\":\"Radius Map tiles saved.\"}", 200, "application/json; charset=utf-8"));
                    }
                }

                return Task.FromResult(("{\"error\":\"Invalid payload structure.\"}", 400, "application/json; charset=utf-8"));
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"Map Payload parse error: {ex.Message}", "TcpListener", ex);
                return Task.FromResult(("{\"error\":\"Invalid Map JSON.\"}", 400, "application/json; charset=utf-8"));
            }
        }
    }

    public class MapTargetsHandler : IRouteHandler
    {
         private readonly DatabaseManager _db;
         public MapTargetsHandler(DatabaseManager db) { _db = db; }

         public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
         {
             if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("Error: Only POST requests are supported.", 405, "text/plain; charset=utf-8"));

             try
             {
                using var doc = System.Text.Json.JsonDocument.Parse(requestBody);
                var root = doc.RootElement;

                if (!root.TryGetProperty("server", out var serverProp))
                    return Task.FromResult(("Error: Missing 'server' parameter in JSON.", 400, "text/plain; charset=utf-8"));
                
                string serverName = serverProp.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(serverName)) 
                    return Task.FromResult(("Error: Missing 'server' parameter in JSON.", 400, "text/plain; charset=utf-8"));

                int? type = null;
                if (root.TryGetProperty("type", out var typeProp))
                {
                    if (typeProp.ValueKind == System.Text.Json.JsonValueKind.Number) 
                        type = typeProp.GetInt32();
                    else if (typeProp.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(typeProp.GetString(), out int t)) 
                        type = t;
                }

                int? level = null;
                if (root.TryGetProperty("level", out var lvlProp))
                {
                    if (lvlProp.ValueKind == System.Text.Json.JsonValueKind.Number) 
                        level = lvlProp.GetInt32();
                    else if (lvlProp.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(lvlProp.GetString(), out int l)) 
                        level = l;
                }

                string lord = root.TryGetProperty("lord", out var lordProp) ? lordProp.GetString() ?? "" : "";
                string alliance = root.TryGetProperty("alliance", out var allyProp) ? allyProp.GetString() ?? "" : "";

                var ids = _db.GetTargetFieldIds(serverName, type, level, lord, alliance);
                return Task.FromResult((string.Join(",", ids), 200, "text/plain; charset=utf-8"));
             }
             catch (Exception ex)
             {
                return Task.FromResult(($"Error: Invalid JSON payload. {ex.Message}", 400, "text/plain; charset=utf-8"));
             }
         }
    }
}
