/*
 * Deletes a stored account identified by server and email, read from a POST JSON body, through
 * DatabaseManager.DeleteAccount. Other methods get 405, missing or blank fields 400, and
 * exceptions such as malformed JSON 500 with the message.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class ApiMainAccountsDeleteHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiMainAccountsDeleteHandler(DatabaseManager db)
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
                    if (doc.RootElement.TryGetProperty("server", out var serverElement) &&
                        doc.RootElement.TryGetProperty("email", out var emailElement))
                    {
                        // GetString throws if a field is neither a JSON string nor null, e.g. a
                        // number, which becomes a 500; a JSON null becomes an empty string and
                        // then a 400.
                        string server = serverElement.GetString() ?? "";
                        string email = emailElement.GetString() ?? "";

                        if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(email))
                        {
                            _db.DeleteAccount(server, email);
                            // Success is reported without checking whether any account matched.
                            return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                        }
                    }
                }
                return Task.FromResult(("{\"error\":\"Missing required fields: server or email.\"}", 400, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
