/*
 * Accepts a JSON account record over POST, fills defaults for fields left empty, and stores it
 * through DatabaseManager.AddOrUpdateAccount. Each outcome is returned as a tuple of response
 * body, HTTP status and content type: 405 for other methods, 400 when Server or Email is blank,
 * 500 with the exception message when parsing or saving throws, and 200 on success.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using MibeFen.Services;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class ApiAccountSaveHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiAccountSaveHandler(DatabaseManager db)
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
                // Case-insensitive matching lets a client send camelCase keys such as "server" or
                // "email" and still bind them to the ProcessEntry properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var account = JsonSerializer.Deserialize<ProcessEntry>(requestBody, options);

                // A body that deserializes to null, for example the JSON literal null, fails this
                // check and gets 400 instead of throwing.
                if (account != null && !string.IsNullOrWhiteSpace(account.Server) && !string.IsNullOrWhiteSpace(account.Email))
                {
                    if (string.IsNullOrWhiteSpace(account.Status))
                        account.Status = "Stopped";
                    // A SortOrder of 0 is treated as unset, so an account sent with 0 is stored as
                    // 999.
                    if (account.SortOrder == 0)
                        account.SortOrder = 999;
                    if (string.IsNullOrWhiteSpace(account.ExecutableName))
                        account.ExecutableName = "NEAT3545.exe";

                    _db.AddOrUpdateAccount(account);
                    return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                }
                else
                {
                    return Task.FromResult(("{\"error\":\"Invalid account data. Server and Email are required.\"}", 400, "application/json"));
                }
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
