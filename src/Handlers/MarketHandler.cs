using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class MarketHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public MarketHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8"));

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var payload = JsonSerializer.Deserialize<TcpRequestPayload>(requestBody, options);

                if (payload != null)
                {
                    Task.Run(() => _db.ProcessMarketSync(payload));
                    return Task.FromResult(("{\"success\":\"Market data and Heartbeat saved.\"}", 200, "application/json; charset=utf-8"));
                }
            }
            catch { }

            return Task.FromResult(("{\"error\":\"Invalid JSON payload.\"}", 400, "application/json; charset=utf-8"));
        }
    }
}
