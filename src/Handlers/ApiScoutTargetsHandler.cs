using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class ApiScoutTargetsHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiScoutTargetsHandler(DatabaseManager db)
        {
            _db = db;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST") 
                return Task.FromResult(("Error: POST required", 405, "text/plain"));
            
            try
            {
                using var doc = JsonDocument.Parse(requestBody);
                var root = doc.RootElement;
                
                string server = root.TryGetProperty("server", out var sProp) ? sProp.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(server)) 
                    return Task.FromResult(("Error: Missing server parameter", 400, "text/plain"));

                int? maxLoyalty = null;
                if (root.TryGetProperty("maxLoyalty", out var lProp))
                {
                    if (lProp.ValueKind == JsonValueKind.Number) maxLoyalty = lProp.GetInt32();
                    else if (lProp.ValueKind == JsonValueKind.String && int.TryParse(lProp.GetString(), out int l)) maxLoyalty = l;
                }

                var targets = _db.GetScoutTargetFieldIds(server, maxLoyalty);
                return Task.FromResult((string.Join(",", targets.Distinct()), 200, "text/plain; charset=utf-8"));
            }
            catch (System.Exception ex) 
            { 
                return Task.FromResult(("Error: Invalid JSON payload. " + ex.Message, 400, "text/plain")); 
            }
        }
    }
}
