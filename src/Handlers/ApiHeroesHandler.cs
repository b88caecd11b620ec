/*
 * Serves three hero-ranking routes chosen by the lowercased URL path: paged import, the list of
 * stored dates, and the heroes for one date. An import arrives as pages of comma-separated text;
 * rows are parsed into ServerHero objects and gathered per server in a static buffer shared by all
 * handler instances. Page 1 resets that buffer and page 10 writes it with SaveServerHeroes and
 * removes it. Reads go straight to DatabaseManager, the list route keeps one hero per rank, and
 * any other path returns 404.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using MibeFen.Services;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class ApiHeroesHandler : IRouteHandler
    {
        /// <summary>
        /// Static so the pages of one upload accumulate across requests and instances; keyed by
        /// server name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<ServerHero>> _uploadBuffer = new ConcurrentDictionary<string, List<ServerHero>>();
        private readonly DatabaseManager _db;

        public ApiHeroesHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            string path = context.Request.Url?.AbsolutePath.ToLower() ?? "";
            
            if (path == "/api/heroes/import")
                return HandleImport(requestBody);
                
            if (path == "/api/heroes/dates")
                return HandleGetDates(context.Request.QueryString["server"]);
                
            if (path == "/api/heroes/list")
                return HandleGetList(context.Request.QueryString["server"], context.Request.QueryString["date"]);

            return Task.FromResult(("{\"error\":\"Not found\"}", 404, "application/json"));
        }

        private Task<(string responseText, int statusCode, string contentType)> HandleImport(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string server = root.TryGetProperty("server", out var sEl) ? sEl.GetString() ?? "" : "";
                // page defaults to 1 when absent, so a request without page starts a fresh buffer;
                // nothing is saved unless a page numbered 10 arrives.
                int page = root.TryGetProperty("page", out var pEl) ? pEl.GetInt32() : 1;
                string heroesRaw = root.TryGetProperty("heroes", out var hEl) ? hEl.GetString() ?? "" : "";

                if (string.IsNullOrWhiteSpace(server))
                    return Task.FromResult(("{\"error\":\"Missing server.\"}", 400, "application/json"));

                // Page 1 discards anything left over from an earlier unfinished upload for the
                // same server.
                if (page == 1) _uploadBuffer[server] = new List<ServerHero>();

                // A later page that finds no buffer, e.g. one arriving after a page-10 flush,
                // starts a new list instead of failing.
                if (!_uploadBuffer.TryGetValue(server, out var buffer))
                {
                    buffer = new List<ServerHero>();
                    _uploadBuffer[server] = buffer;
                }

                var lines = heroesRaw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Quotes are removed before splitting on commas, e.g.
                    // "1","Name","Owner","50","90","80","70" becomes 1,Name,Owner,50,90,80,70,
                    // giving rank 1 and level 50.
                    var cleaned = line.Replace("\"", "").Trim();
                    var cols = cleaned.Split(',');
                    // Lines with fewer than seven columns or a non-numeric first column, such as a
                    // header row, are skipped; stats that fail to parse after that become 0.
                    if (cols.Length >= 7 && int.TryParse(cols[0], out int rank))
                    {
                        buffer.Add(new ServerHero
                        {
                            Rank = rank,
                            HeroName = cols[1].Trim(),
                            OwnerName = cols[2].Trim(),
                            Level = int.TryParse(cols[3], out var l) ? l : 0,
                            Atk = int.TryParse(cols[4], out var a) ? a : 0,
                            Intel = int.TryParse(cols[5], out var i) ? i : 0,
                            Pol = int.TryParse(cols[6], out var p) ? p : 0
                        });
                    }
                }

                // Page 10 ends the upload: the gathered buffer is saved, then dropped from the
                // dictionary.
                if (page == 10)
                {
                    _db.SaveServerHeroes(server, buffer);
                    _uploadBuffer.TryRemove(server, out _);
                    Console.WriteLine($"[Intelligence] Server Heroes synchronized for {server}. Total: {buffer.Count}");
                }

                return Task.FromResult(("{\"success\":true}", 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }

        private Task<(string, int, string)> HandleGetDates(string? server)
        {
            if (string.IsNullOrWhiteSpace(server)) return Task.FromResult(("{\"error\":\"Missing server\"}", 400, "application/json"));
            
            var dates = _db.GetServerHeroDates(server);
            return Task.FromResult((JsonSerializer.Serialize(new { dates }), 200, "application/json"));
        }

        private Task<(string, int, string)> HandleGetList(string? server, string? date)
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(date))
                return Task.FromResult(("{\"error\":\"Missing parameters\"}", 400, "application/json"));

            var rawHeroes = _db.GetServerHeroesByDate(server, date);
            // GroupBy keeps the order in which ranks first appear, so for each rank the first hero
            // returned by the query is kept, e.g. two rank-3 entries collapse to the earlier one.
            var deduplicatedHeroes = rawHeroes
                .GroupBy(h => h.Rank)
                .Select(g => g.First())
                .ToList();

            return Task.FromResult((JsonSerializer.Serialize(new { heroes = deduplicatedHeroes }), 200, "application/json"));
        }
    }
}
