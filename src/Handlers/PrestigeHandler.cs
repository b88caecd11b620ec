/*
 * Two HTTP route handlers that accept only POST and answer with a tuple of JSON body, status code
 * and content type. One deserializes a prestige payload from the request body, hands it to the
 * database manager's sync and replies with the counts it returns. The other toggles a report's
 * favorite flag from query parameters and replies with the resulting state. Neither awaits
 * anything, so each result is wrapped in an already completed task.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class PrestigeHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        /// <summary>
        /// Log callback taking level, message, source tag and exception; null is passed when there
        /// is no exception.
        /// </summary>
        private readonly Action<LogLevel, string, string, Exception> _logAction;

        public PrestigeHandler(DatabaseManager db, Action<LogLevel, string, string, Exception> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        /// <summary>
        /// The tuple is (body, status, content type), e.g. ("{...}", 405, "application/json;
        /// charset=utf-8") for a GET.
        /// </summary>
        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8"));
            }

            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return Task.FromResult(("{\"error\":\"Payload is empty.\"}", 400, "application/json; charset=utf-8"));
            }

            try
            {
                // Case-insensitive matching lets a JSON key such as "Lords" bind to the lords
                // property.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true
                };

                var payload = JsonSerializer.Deserialize<PrestigePayload>(requestBody, options);

                // A body of JSON null, a missing lords list or an empty one takes the 400 branch
                // without touching the database.
                if (payload != null && payload.lords != null && payload.lords.Count > 0)
                {
                    // The sync returns the number of lords and the number of map tiles processed,
                    // which feed both the log line and the response.
                    var (lords, tiles) = _db.SyncPrestigeData(payload);

                    _logAction(LogLevel.Debug, $"[PrestigeSync] Synced {lords} lords and {tiles} map tiles for {payload.server}.", "TcpListener", null);

                    var resObj = new { success = true, lordsProcessed = lords, tilesProcessed = tiles };
                    return Task.FromResult((JsonSerializer.Serialize(resObj), 200, "application/json; charset=utf-8"));
                }
                else
                {
                    _logAction(LogLevel.Warning, "[PrestigeSync] Rejected payload. Neatbot sent an empty array, likely because its Regex engine choked on a massive chunk.", "TcpListener", null);
                    return Task.FromResult(("{\"error\":\"Invalid payload structure.\"}", 400, "application/json; charset=utf-8"));
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON thrown by Deserialize and failures inside the sync both end up
                // here as a 500 with a generic body.
                _logAction(LogLevel.Error, $"[PrestigeSync] Error processing payload: {ex.Message}", "TcpListener", ex);
                return Task.FromResult(("{\"error\":\"Internal Server Error.\"}", 500, "application/json; charset=utf-8"));
            }
        }
    }

    public class ReportsFavoriteHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        public ReportsFavoriteHandler(DatabaseManager db)
        {
            _db = db;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8"));
            }

            // Absent parameters become empty strings so the whitespace check below rejects them.
            var server = context.Request.QueryString["server"] ?? "";
            var id = context.Request.QueryString["id"] ?? "";
            var type = context.Request.QueryString["type"] ?? "Scout";

            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(id))
            {
                return Task.FromResult(("{\"error\":\"Missing parameters.\"}", 400, "application/json; charset=utf-8"));
            }

            // The returned flag is the favorite state after the toggle, echoed back as isFavorite.
            bool isFav = _db.ToggleReportFavorite(server, id, type);
            return Task.FromResult((JsonSerializer.Serialize(new { success = true, isFavorite = isFav }), 200, "application/json; charset=utf-8"));
        }
    }
}
