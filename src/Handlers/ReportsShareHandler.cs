/*
 * Forwards a report-sharing POST to a fixed remote endpoint and passes its reply back. It copies
 * five string fields from the request JSON into a new payload, adds the configured NEATOKey value
 * as adminKey, and returns the remote body and status unchanged. Any failure is logged and becomes
 * a 500 JSON error.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class ReportsShareHandler : IRouteHandler
    {
        private readonly AppSettings _appSettings;
        private readonly Action<MibeFen.Models.LogLevel, string, string, Exception?> _logAction;

        public ReportsShareHandler(AppSettings appSettings, Action<MibeFen.Models.LogLevel, string, string, Exception?> logAction)
        {
            _appSettings = appSettings;
            _logAction = logAction;
        }

        public async Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            // Any method other than POST gets 405 and the body is never parsed.
            if (context.Request.HttpMethod != "POST")
            {
                return ("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8");
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(requestBody);
                JsonElement data = document.RootElement;
                // GetProperty throws when a field is absent, and GetString throws when a value is
                // neither a string nor null, so a missing id ends in the catch below as a 500.
                string payload = JsonSerializer.Serialize(new
                {
                    title = data.GetProperty("title").GetString(),
                    server = data.GetProperty("server").GetString(),
                    type = data.GetProperty("type").GetString(),
                    id = data.GetProperty("id").GetString(),
                    html = data.GetProperty("html").GetString(),
                    adminKey = _appSettings.NEATOKey
                });

                using (var httpClient = new HttpClient())
                {
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync("https://reports-portal.example/wp-json/reports/v1/sharereport", content);
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // A 403 from the endpoint reaches the caller as 403, with the endpoint's body
                    // labelled as JSON whatever it holds.
                    return (responseContent, (int)response.StatusCode, "application/json; charset=utf-8");
                }
            }
            catch (Exception ex)
            {
                // Bad JSON, missing fields and network errors all land here, and the exception
                // message goes into both the log and the response.
                _logAction(MibeFen.Models.LogLevel.Error, "Failed to upload report to WordPress: " + ex.Message, "TcpListener", ex);
                return (JsonSerializer.Serialize(new { success = false, error = ex.Message }), 500, "application/json; charset=utf-8");
            }
        }
    }
}
