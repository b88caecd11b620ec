using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class PokeNeatoHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception> _logAction;

        public PokeNeatoHandler(DatabaseManager db, Action<LogLevel, string, string, Exception> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8"));
            }

            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return Task.FromResult(("{\"error\":\"Empty payload.\"}", 400, "application/json; charset=utf-8"));
            }

            try
            {
                string reqType = context.Request.QueryString["type"] ?? "LEGACY_POKE";

                var pokeReq = new PokeRequest
                {
                    RequestType = reqType,
                    RequestPayload = requestBody,
                    ReceivedTimestamp = DateTime.Now,
                    Status = "Pending"
                };

                _db.AddPokeRequest(pokeReq);
                
                return Task.FromResult(("{\"success\":true}", 200, "application/json; charset=utf-8"));
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"[PokeNEATO] Failed to queue legacy request: {ex.Message}", "TcpListener", ex);
                return Task.FromResult(("{\"error\":\"Internal Server Error\"}", 500, "application/json; charset=utf-8"));
            }
        }
    }
}
