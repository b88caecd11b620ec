/*
 * Changes the run interval of one scheduled task: a POST body with numeric id and intervalMinutes
 * is parsed and passed to DatabaseManager.UpdateScheduledTaskInterval. Non-POST requests get 405,
 * a missing or non-positive field gets 400, and any exception, including malformed JSON, gets 500
 * with its message.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class ApiCronUpdateHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiCronUpdateHandler(DatabaseManager db)
        {
            _db = db;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return Task.FromResult(("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json"));
            }

            try
            {
                using (var doc = JsonDocument.Parse(requestBody))
                {
                    if (doc.RootElement.TryGetProperty("id", out var idElement) &&
                        doc.RootElement.TryGetProperty("intervalMinutes", out var intervalElement))
                    {
                        // GetInt32 throws if a value is not a JSON number that fits an int, e.g.
                        // "5" sent as a string or 2.5, so such input lands in the catch as a 500
                        // rather than a 400.
                        int taskId = idElement.GetInt32();
                        int interval = intervalElement.GetInt32();

                        if (taskId > 0 && interval > 0)
                        {
                            _db.UpdateScheduledTaskInterval(taskId, interval);
                            return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                        }
                    }
                }
                // Reached both when a property is absent and when id or interval is zero or
                // negative.
                return Task.FromResult(("{\"error\":\"Invalid payload. ID and intervalMinutes must be greater than 0.\"}", 400, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
