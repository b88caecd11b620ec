using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class ApiWantedHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public ApiWantedHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db; _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST") return Task.FromResult(("{\"error\":\"POST required\"}", 405, "application/json"));
            try {
                using var doc = System.Text.Json.JsonDocument.Parse(requestBody);
                var root = doc.RootElement;
                string server = root.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                string lord = root.TryGetProperty("lordName", out var l) ? l.GetString() ?? "" : "";
                string bounty = root.TryGetProperty("bounty", out var b) ? b.GetString() ?? "" : "";
                string postedBy = root.TryGetProperty("postedBy", out var p) ? p.GetString() ?? "System" : "System";
                if (postedBy == "Web Dashboard" && !string.IsNullOrWhiteSpace(MainForm.VerifiedUserName)) postedBy = MainForm.VerifiedUserName;

                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(lord) || string.IsNullOrWhiteSpace(bounty))
                    return Task.FromResult(("{\"error\":\"Missing required fields\"}", 400, "application/json"));

                using var conn = new SqliteConnection(_db.GetDynamicServerConnectionString(server, "Map"));
                conn.Open();
                using (var cmd = conn.CreateCommand()) {
                    cmd.CommandText = @"
                            INSERT INTO WantedList (lordName, bounty, postedBy) 
                            VALUES (@lord, @bounty, @postedBy)
                            ON CONFLICT(lordName) DO UPDATE SET 
                                bounty = excluded.bounty, 
                                postedBy = excluded.postedBy,
                                postedDate = CURRENT_TIMESTAMP;";
                    cmd.Parameters.AddWithValue("@lord", lord);
                    cmd.Parameters.AddWithValue("@bounty", bounty);
                    cmd.Parameters.AddWithValue("@postedBy", postedBy);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE MapData SET isWanted = 1 WHERE owner = @lord COLLATE NOCASE;";
                    cmd.ExecuteNonQuery();
                }
                _logAction(LogLevel.Info, $"[Wanted List] {postedBy} posted bounty on {lord} ({bounty}).", "DB", null);
                return Task.FromResult(("{\"success\":true}", 200, "application/json"));
            } catch(Exception ex) {
                _logAction(LogLevel.Error, $"[Wanted API] Failed to add target: {ex.Message}", "API", ex);
                return Task.FromResult(("{\"error\":\"Internal Server Error\"}", 500, "application/json"));
            }
        }
    }

    public class ApiRemoveWantedHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public ApiRemoveWantedHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db; _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST") return Task.FromResult(("{\"error\":\"POST required\"}", 405, "application/json"));
            try {
                using var doc = System.Text.Json.JsonDocument.Parse(requestBody);
                var root = doc.RootElement;
                string server = root.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                string lord = root.TryGetProperty("lordName", out var l) ? l.GetString() ?? "" : "";
                string postedBy = root.TryGetProperty("postedBy", out var p) ? p.GetString() ?? "System" : "System";
                if (postedBy == "Web Dashboard" && !string.IsNullOrWhiteSpace(MainForm.VerifiedUserName)) postedBy = MainForm.VerifiedUserName;

                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(lord))
                    return Task.FromResult(("{\"error\":\"Missing required fields\"}", 400, "application/json"));

                using var conn = new SqliteConnection(_db.GetDynamicServerConnectionString(server, "Map"));
                conn.Open();
                using (var cmd = conn.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM WantedList WHERE lordName = @lord COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("@lord", lord);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE MapData SET isWanted = 0 WHERE owner = @lord COLLATE NOCASE;";
                    cmd.ExecuteNonQuery();
                }
                _logAction(LogLevel.Info, $"[Wanted List] {postedBy} removed bounty on {lord}.", "DB", null);
                return Task.FromResult(("{\"success\":true}", 200, "application/json"));
            } catch(Exception ex) {
                _logAction(LogLevel.Error, $"[Wanted API] Failed to remove target: {ex.Message}", "API", ex);
                return Task.FromResult(("{\"error\":\"Internal Server Error\"}", 500, "application/json"));
            }
        }
    }

    public class ApiWantedListHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiWantedListHandler(DatabaseManager db)
        {
            _db = db;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "GET") return Task.FromResult(("{\"error\":\"GET required\"}", 405, "application/json"));
            try {
                var querystring = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
                string serverName = querystring["server"] ?? "";
                if (string.IsNullOrWhiteSpace(serverName)) return Task.FromResult(("{\"error\":\"Missing server\"}", 400, "application/json"));

                var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                
                using var conn = new SqliteConnection(_db.GetDynamicServerConnectionString(serverName, "Map"));
                conn.Open();
                using (var cmd = conn.CreateCommand()) {
                    cmd.CommandText = "SELECT lordName, bounty, postedBy, postedDate FROM WantedList ORDER BY postedDate DESC;";
                    try {
                        using var rdr = cmd.ExecuteReader();
                        while (rdr.Read()) {
                            list.Add(new System.Collections.Generic.Dictionary<string, object> {
                                { "lordName", rdr.GetString(0) },
                                { "bounty", rdr.IsDBNull(1) ? "" : rdr.GetString(1) },
                                { "postedBy", rdr.IsDBNull(2) ? "" : rdr.GetString(2) },
                                { "postedDate", rdr.GetDateTime(3).ToString("s") }
                            });
                        }
                    } catch {}
                }
                return Task.FromResult((System.Text.Json.JsonSerializer.Serialize(list), 200, "application/json"));
            } catch(Exception ex) {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
