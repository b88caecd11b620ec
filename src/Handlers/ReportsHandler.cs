/*
 * Serves report traffic: it proxies share uploads, toggles favorites, queues bulk raw-log imports,
 * and renders a stored scout or battle report as a standalone HTML page. POST requests are routed
 * by path substring, and any other POST counts as a bulk import. GET requests resolve a server and
 * report id from the path or a query parameter, then look the report up through the database
 * manager. A report that is not stored is fetched from the game server, queued for import, and
 * answered with a self-refreshing wait page, so a later refresh can find the imported row. Stored
 * rows become HTML through local helpers that read columns of the same row, plus an inline script
 * that calls back into the favorite and share routes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    /// <summary>
    /// Route handler for everything under the reports path. Every branch returns a tuple of
    /// response body, HTTP status and content type instead of writing to the response itself.
    /// </summary>
    public class ReportsHandler : IRouteHandler
    {
        /// <summary>
        /// Source of stored reports, accounts, map intel and poke requests, and the sink for raw
        /// report imports.
        /// </summary>
        private readonly DatabaseManager _db;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// One static client serves every instance, both for proxying share uploads and for
        /// fetching uncached reports from the game server.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();

        public ReportsHandler(DatabaseManager db, AppSettings appSettings)
        {
            _db = db;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Branch order matters. The share and favorite checks must come before the catch-all POST
        /// import, and the method check must come before the GET viewer, which assumes a GET.
        /// </summary>
        public async Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            // The path is lowercased only for the substring route checks. Path segments for the
            // viewer are taken again later from the original-case path.
            string path = context.Request.Url?.AbsolutePath.ToLower() ?? "";

            // --- 🔥 PROXY: SHARE REPORT 🔥 ---
            if (context.Request.HttpMethod == "POST" && path.Contains("/reports/share"))
            {
                // Acts as a pass-through proxy. The request body goes out unchanged, and the
                // upstream status code and body are handed back as they are, so the page script
                // sees the remote service's JSON directly.
                try
                {
                    string wpUrl = "https://reports-share.example/wp-json/share/v1/share_report";
                    var httpContent = new System.Net.Http.StringContent(requestBody, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync(wpUrl, httpContent);
                    string resultJson = await response.Content.ReadAsStringAsync();

                    return (resultJson, (int)response.StatusCode, "application/json; charset=utf-8");
                }
                catch (Exception ex)
                {
                    // Network or transport failures become a 500 with the exception message in the
                    // same success/error JSON shape the page script reads.
                    return (JsonSerializer.Serialize(new { success = false, error = ex.Message }), 500, "application/json; charset=utf-8");
                }
            }

            // --- 🔥 FAVORITE TOGGLE ERGONOMICS POST 🔥 ---
            if (context.Request.HttpMethod == "POST" && path.Contains("/reports/favorite"))
            {
                // These parameters come from the inline script built further down. There, type is
                // "Scout" or "Battle" and both values are URI-escaped.
                string srv = context.Request.QueryString["server"] ?? "";
                string id = context.Request.QueryString["id"] ?? "";
                string favType = context.Request.QueryString["type"] ?? "";

                if (!string.IsNullOrEmpty(srv) && !string.IsNullOrEmpty(id))
                {
                    // The database call returns the state after toggling, and that state is sent
                    // back so the button can redraw without reloading.
                    bool isFavorite = _db.ToggleReportFavorite(srv, id, favType);
                    // A bool's ToString gives "True" or "False", so it is lowercased to form a
                    // valid JSON literal such as {"isFavorite": true}.
                    return ($"{{\"isFavorite\": {isFavorite.ToString().ToLower()}}}", 200, "application/json; charset=utf-8");
                }
                return ("{\"error\":\"Missing parameters\"}", 400, "application/json; charset=utf-8");
            }

            // --- 🔥 EXTERNAL IMPORT ENDPOINT (Bulk) 🔥 ---
            if (context.Request.HttpMethod == "POST")
            {
                try
                {
                    // Matching is case-insensitive, so senders may use any casing for server,
                    // email and rawLog.
                    var payload = JsonSerializer.Deserialize<ReportPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // Server and RawLog are both required. Email is optional and is recorded as
                    // "Unknown" when absent.
                    if (payload != null && !string.IsNullOrWhiteSpace(payload.Server) && !string.IsNullOrWhiteSpace(payload.RawLog))
                    {
                        // Fire-and-forget: the 200 goes out before the save finishes, and any
                        // failure inside the background save is never reported to the sender.
                        _ = Task.Run(() => _db.SaveRawReports(payload.Server, payload.Email ?? "Unknown", payload.RawLog));
                        return ("{\"success\":\"Raw reports queued.\"}", 200, "application/json; charset=utf-8");
                    }
                }
                catch { }
                return ("{\"error\":\"Invalid payload structure.\"}", 400, "application/json; charset=utf-8");
            }

            if (context.Request.HttpMethod != "GET")
                return ("{\"error\":\"Unsupported HTTP method.\"}", 405, "application/json; charset=utf-8");

            // --- STANDARD GET VIEWER (HTML Generation) ---
            string server = "", timestamp = "", reportId = "", logPath = "";
            // Splitting the path on slashes with empty entries dropped turns
            // "/reports/12/{date}/s123456/" into ["reports", "12", "{date}", "s123456"]. That
            // array is what the length and prefix checks below inspect.
            string[] parts = (context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // The path form is the only one that carries a timestamp. Without a timestamp no log
            // path can be built, so an uncached report cannot be fetched.
            if (parts.Length >= 4 && parts[0].Equals("reports", StringComparison.OrdinalIgnoreCase))
            {
                server = parts[1]; timestamp = parts[2]; reportId = parts[3];
            }
            else if (!string.IsNullOrEmpty(context.Request.QueryString["link"]))
            {
                // The link form is "{server}_{id}", for example "12_s123456". Any other number of
                // underscore parts leaves server and id empty, so the lookups below simply find
                // nothing.
                string[] linkParts = context.Request.QueryString["link"].Split('_');
                if (linkParts.Length == 2)
                {
                    server = linkParts[0];
                    reportId = linkParts[1];
                }
            }
            else
            {
                return ("<h1>400 - Invalid Link Format</h1><p>Expected format: /reports/{server}/{YYYYMMDD}/{id} or ?link parameter.</p>", 400, "text/html; charset=utf-8");
            }

            // Drops a leading s or b to get the bare numeric id, then re-prefixes it so stored ids
            // always carry a type letter. For example, "b99" gives raw "99" and id "b99", while
            // "123456" gives raw "123456" and id "s123456", because an unprefixed id is treated as
            // a scout report.
            string rawIdForEvony = reportId.Length > 1 && (reportId.StartsWith("s", StringComparison.OrdinalIgnoreCase) || reportId.StartsWith("b", StringComparison.OrdinalIgnoreCase)) ? reportId.Substring(1) : reportId;
            reportId = (reportId.StartsWith("b", StringComparison.OrdinalIgnoreCase) ? "b" : "s") + rawIdForEvony;

            // The remote log path shards by the first two and next two characters of the raw id.
            // So raw "123456" with a date segment D gives "logfile/D/12/34/123456.xml", which is
            // why at least four characters are required.
            if (!string.IsNullOrEmpty(timestamp) && rawIdForEvony.Length >= 4)
            {
                string folder1 = rawIdForEvony.Substring(0, 2);
                string folder2 = rawIdForEvony.Substring(2, 2);
                logPath = $"logfile/{timestamp}/{folder1}/{folder2}/{rawIdForEvony}.xml";
            }

            // The scout table is checked first and the battle table only when it returns nothing.
            // The row's kind is then inferred from its columns, not from the id prefix.
            var row = _db.GetScoutReport(server, reportId) ?? _db.GetBattleReport(server, reportId);
            bool isScout = row != null && row.Table.Columns.Contains("scoutTime");
            string type = isScout ? "Scout" : "Battle";

            if (row == null)
            {
                // Only the path form supplies a timestamp, so a missing stored report requested
                // through ?link ends here.
                if (string.IsNullOrEmpty(logPath)) return ("<h1>404 - Report Not Found</h1><p>Report does not exist locally and cannot be fetched from Evony without the date parameter in the URL.</p>", 404, "text/html; charset=utf-8");
                string fetchUrl = $"http://battle{server}.evony.com/{logPath}";
                try
                {
                    // Any failure here, whether an HTTP error status, a network error or a regex
                    // problem, drops to the catch below and is reported as an expired report.
                    var dummyReport = await _httpClient.GetStringAsync(fetchUrl);
                    // The remote XML is classified by a simple substring test. Only the target's
                    // castle name and coordinates are pulled out of it, by regex, without parsing
                    // the document.
                    string type2 = dummyReport.Contains("<scoutReport") ? "Scout" : "Attack";
                    string targetCity = "Unknown City", targetCoords = "0,0";

                    if (type2 == "Attack")
                    {
                        // Attributes must appear in the order castle, x, y on the defender
                        // element. Otherwise the match fails and the placeholders "Unknown City"
                        // and "0,0" are kept.
                        var dM = Regex.Match(dummyReport, @"<defender[^>]+castle=""([^""]+)""[^>]+x=""(\d+)""[^>]+y=""(\d+)""");
                        if (dM.Success) { targetCity = dM.Groups[1].Value; targetCoords = $"{dM.Groups[2].Value},{dM.Groups[3].Value}"; }
                    }
                    else
                    {
                        var sM = Regex.Match(dummyReport, @"<scoutReport[^>]+targetCastle=""([^""]+)""[^>]+targetX=""(\d+)""[^>]+targetY=""(\d+)""");
                        if (sM.Success) { targetCity = sM.Groups[1].Value; targetCoords = $"{sM.Groups[2].Value},{sM.Groups[3].Value}"; }
                    }

                    // Builds a one-line raw log entry in the same text shape the importer parses,
                    // with an event link pointing back at the remote XML. That lets the normal
                    // import path fetch and store the full report.
                    string dummyHtml = $"from Unknown(0,0) to {targetCity}({targetCoords}) <a href=\"event:{fetchUrl}\">Link</a>";

                    // Queued in the background so the wait page returns at once. The page's
                    // three-second refresh re-runs this handler, which finds the row once the
                    // import has stored it.
                    _ = Task.Run(() => _db.SaveRawReports(server, "External_Import", dummyHtml));

                    var accounts = _db.GetAllAccounts();
                    // Asks for a map scan of the target tile only when one of the stored accounts
                    // plays on this server, the coordinates were actually parsed, and map intel
                    // has nothing in its second tuple element (the alliance, as deconstructed
                    // further down) for that tile.
                    if (accounts.Any(a => a.Server.Equals(server, StringComparison.OrdinalIgnoreCase)) && targetCoords != "0,0" && _db.GetMapIntelByCoords(server, targetCoords).Item2 == null)
                    {
                        var command = new { Type = "SCAN_TILE", Player = "ANY", Target = targetCoords };
                        // The command is serialized into the request payload and left as Pending
                        // for some other consumer of poke requests to pick up.
                        _db.AddPokeRequest(new PokeRequest { RequestType = "COMMAND", RequestPayload = JsonSerializer.Serialize(command), Status = "Pending" });
                    }

                    return ("<!DOCTYPE html><html><head><meta http-equiv='refresh' content='3'><style>body{background:#121212;color:#fff;font-family:'Segoe UI',sans-serif;text-align:center;padding:50px;} .spinner{width:50px;height:50px;border:5px solid #333;border-top-color:#4CAF50;border-radius:50%;animation:spin 1s linear infinite;margin:20px auto;} @keyframes spin{to{transform:rotate(360deg);}}</style></head><body><h2>📡 Fetching Report from game server...</h2><div class='spinner'></div><p>Importing tactical data. This page will automatically refresh.</p></body></html>", 200, "text/html; charset=utf-8");
                }
                catch { return ("<h1>404 - Evony Report Expired</h1><p>The report is no longer available on game server and is not cached locally.</p>", 404, "text/html; charset=utf-8"); }
            }

            // From here on the row is known to be non-null, because every null path above has
            // returned.
            StringBuilder sb = new StringBuilder();
            sb.Append($"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{type} Report {WebUtility.HtmlEncode(server.ToUpper())}</title>");
            sb.Append("<link rel='icon' href='data:image/svg+xml,<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><text y=\".9em\" font-size=\"90\">🤖</text></svg>'>");
            sb.Append(@"<style>body { font-family: 'Segoe UI', sans-serif; background: #121212; color: #e0e0e0; padding: 20px; }
.rpt-container { max-width: 900px; margin: 0 auto; background: #1a1a1a; border: 1px solid #333; border-radius: 8px; box-shadow: 0 4px 15px rgba(0,0,0,0.5); overflow: hidden; }
.rpt-header { background: #222; padding: 15px; border-bottom: 2px solid #4CAF50; text-align: center; }
.flex-board { display: grid; grid-template-columns: repeat(2, 1fr); gap: 15px; padding: 15px; }
.card { background: #252525; border: 1px solid #333; border-radius: 6px; box-sizing: border-box; overflow: hidden; box-shadow: 0 2px 5px rgba(0,0,0,0.3); }
.card-header { background: #303030; padding: 10px; font-weight: bold; color: #FFD700; border-bottom: 1px solid #444; }
.row { display: flex; justify-content: space-between; padding: 8px 12px; border-bottom: 1px dotted #3a3a3a; }
.row:last-child { border-bottom: none; }
.lbl { color: #ccc; }
.val { font-family: Consolas, monospace; font-weight: bold; color: #fff; }
@media (max-width: 650px) { .flex-board { grid-template-columns: 1fr; } }
</style>");
            sb.Append("</head><body>");
            sb.Append("<div class='rpt-container'>");

            // Favorite state is read only when the column exists and is non-null, and only the
            // value 1 counts as favorited.
            bool isFav = row.Table.Columns.Contains("isFavorite") && row["isFavorite"] != DBNull.Value && Convert.ToInt32(row["isFavorite"]) == 1;
            string favButtonText = isFav ? "⭐ Favorited" : "☆ Favorite";
            string favButtonColor = isFav ? "#FFD700" : "#aaa";

            string att = isScout ? GetString("attackerAlliance") : GetString("attackerAlliance");
            // Scout and battle rows name their columns differently. GetString returns "Unknown"
            // for any column the row lacks, so mismatched names show as "Unknown" rather than
            // throwing.
            string def = isScout ? GetString("targetAlliance") : GetString("defenderAlliance");
            string attName = isScout ? GetString("attackerName") : GetString("attacker");
            string defName = isScout ? GetString("targetLord") : GetString("defender");
            string attCity = GetString("attackerCity");
            string attCoords = GetString("attackerCoords");
            string defCity = GetString("defenderCity");
            string defCoords = GetString("coords");

            // The defender name is considered unusable when it is missing, literally "Unknown", or
            // just repeats the city name. In those cases map intel for the coordinates is tried
            // instead.
            if (defName == "Unknown" || defName == defCity || string.IsNullOrWhiteSpace(defName))
            {
                var (docOwner, docAlliance) = _db.GetMapIntelByCoords(server, defCoords);
                if (!string.IsNullOrWhiteSpace(docOwner) && docOwner != "Unknown")
                {
                    defName = docOwner;
                    // The alliance is replaced together with the owner so the header never pairs a
                    // map-intel owner with a report-derived alliance.
                    def = docAlliance ?? "Unknown";
                }
                else
                {
                    var accounts = _db.GetAllAccounts();
                    // No intel for this tile, so a scan is requested, under the same
                    // account-on-server and valid-coordinates conditions used for uncached
                    // fetches.
                    if (accounts.Any(a => a.Server.Equals(server, StringComparison.OrdinalIgnoreCase)) && defCoords != "0,0" && !string.IsNullOrWhiteSpace(defCoords))
                    {
                        var command = new { Type = "SCAN_TILE", Player = "ANY", Target = defCoords };
                        _db.AddPokeRequest(new PokeRequest { RequestType = "COMMAND", RequestPayload = JsonSerializer.Serialize(command), Status = "Pending" });
                    }
                }
            }

            // Alliance tags are appended in brackets only when known, so "Lord [ABC]" is shown, or
            // plain "Lord" when the alliance is "Unknown" or blank.
            string attAlliance = att != "Unknown" && !string.IsNullOrWhiteSpace(att) ? $" [{att}]" : "";
            string defAlliance = def != "Unknown" && !string.IsNullOrWhiteSpace(def) ? $" [{def}]" : "";
            string topLeftName = $"{attName}{attAlliance}";
            string topRightName = $"{defName}{defAlliance}";

            string leftLbl = isScout ? "SCOUTER" : "ATTACKER";
            string rightLbl = isScout ? "TARGET" : "DEFENDER";

            sb.Append("<div class='rpt-header'>");

            sb.Append("<div style='display:flex; justify-content:space-between; align-items:flex-start; margin-bottom:15px;'>");

            sb.Append("<div style='text-align:left; width:40%;'>");
            sb.Append($"<div style='color:#aaa; font-size:12px; letter-spacing:1px;'>{leftLbl}</div>");
            sb.Append($"<div style='font-size:18px; font-weight:bold; color:#FFD700;'>{WebUtility.HtmlEncode(topLeftName)}</div>");
            sb.Append($"<div style='color:#e0e0e0; font-size:14px;'>{WebUtility.HtmlEncode(attCity)} ({WebUtility.HtmlEncode(attCoords)})</div>");
            // Hero cards are mirrored. The left one lays out image then text, and the right one
            // passes true to reverse the direction and alignment.
            sb.Append(RenderHeroCard(isScout ? "attackerHeroJson" : "attackerHeroJson", false));
            sb.Append("</div>");

            sb.Append("<div style='text-align:center; width:20%;'>");
            sb.Append("<div style='font-size:24px; font-weight:bold; color:#F44336; margin-bottom:5px;'>VS</div>");
            sb.Append("<div style='display:flex; justify-content:center; gap:8px;'>");
            sb.Append($"<button id='favBtn' onclick='toggleFav()' style='background:none; border:1px solid #555; color:{favButtonColor}; padding:4px 8px; border-radius:4px; cursor:pointer; font-size:12px;'>{favButtonText}</button>");
            sb.Append("<button id='shareBtn' onclick='shareReport()' style='background:none; border:1px solid #555; color:#00BFFF; padding:4px 8px; border-radius:4px; cursor:pointer; font-size:12px;'>📤 Share</button>");
            sb.Append("</div></div>");

            sb.Append("<div style='text-align:right; width:40%; display:flex; flex-direction:column; align-items:flex-end;'>");
            sb.Append($"<div style='color:#aaa; font-size:12px; letter-spacing:1px;'>{rightLbl}</div>");
            sb.Append($"<div style='font-size:18px; font-weight:bold; color:#4CAF50;'>{WebUtility.HtmlEncode(topRightName)}</div>");
            sb.Append($"<div style='color:#e0e0e0; font-size:14px;'>{WebUtility.HtmlEncode(defCity)} ({WebUtility.HtmlEncode(defCoords)})</div>");
            sb.Append(RenderHeroCard(isScout ? "heroJson" : "defenderHeroJson", true));
            sb.Append("</div></div>");

            // Scout and battle rows keep their event time in different columns. GetLocalTime
            // returns "Unknown" when the chosen column is missing.
            string rTime = isScout ? GetLocalTime("scoutTime") : GetLocalTime("battleTime");

            sb.Append("<div style='color:#888; font-size:12px; border-top:1px solid #444; padding-top:8px;'>");
            sb.Append($"Report Generated: {WebUtility.HtmlEncode(rTime)}");
            // The link to the original remote report exists only when a log path could be built,
            // that is, for path-form URLs with an id of four or more characters.
            if (!string.IsNullOrEmpty(logPath))
            {
                string orig = WebUtility.HtmlEncode($"http://battle{server}.evony.com/{logPath}");
                sb.Append($" | <a href='{orig}' target='_blank' style='color:#00BFFF; text-decoration:none;'>Original Evony Report</a>");
            }
            sb.Append("</div>");
            sb.Append("</div>");

            if (isScout)
            {
                // GetJson substitutes "{}" for missing or empty columns, so each deserialize
                // yields an empty dictionary rather than failing on an absent value.
                var troops = JsonSerializer.Deserialize<Dictionary<string, long>>(GetJson("troopsJson"));
                var defs = JsonSerializer.Deserialize<Dictionary<string, long>>(GetJson("defenseJson"));
                var techs = JsonSerializer.Deserialize<Dictionary<string, long>>(GetJson("techsJson"));
                var buildings = JsonSerializer.Deserialize<Dictionary<string, string>>(GetJson("buildingsJson"));

                sb.Append("<div class='flex-board'>");
                sb.Append("<div class='card'><div class='card-header'>📦 Resources</div>");
                // Resource columns are read directly and converted to long. FormatNumber then
                // groups digits by the current culture, for example 1234567 becomes "1,234,567".
                sb.Append($"<div class='row'><span class='lbl'>🟡 Gold</span><span class='val'>{FormatNumber(Convert.ToInt64(row["gold"]))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>🌾 Food</span><span class='val'>{FormatNumber(Convert.ToInt64(row["food"]))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>🪵 Lumber</span><span class='val'>{FormatNumber(Convert.ToInt64(row["wood"]))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>🪨 Stone</span><span class='val'>{FormatNumber(Convert.ToInt64(row["stone"]))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>⛏️ Iron</span><span class='val'>{FormatNumber(Convert.ToInt64(row["iron"]))}</span></div>");
                sb.Append("</div>");

                sb.Append("<div class='card'><div class='card-header'>🏙️ City Intel</div>");
                sb.Append($"<div class='row'><span class='lbl'>Loyalty</span><span class='val' style='color:#4CAF50;'>{WebUtility.HtmlEncode(GetString("loyalty"))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>Population</span><span class='val'>{FormatNumber(Convert.ToInt64(row["population"]))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>Target Lord</span><span class='val'>{WebUtility.HtmlEncode(GetString("targetLord"))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>Alliance</span><span class='val'>{WebUtility.HtmlEncode(GetString("targetAlliance"))}</span></div>");
                sb.Append("</div>");

                sb.Append("<div class='card'><div class='card-header'>⚔️ Troops</div>");
                // Each section renders one row per dictionary entry, with the key prettified by
                // FormatName. An empty or null dictionary produces an italic placeholder row
                // instead.
                if (troops != null && troops.Any()) foreach (var kv in troops) sb.Append($"<div class='row'><span class='lbl'>{WebUtility.HtmlEncode(FormatName(kv.Key))}</span><span class='val'>{FormatNumber(kv.Value)}</span></div>");
                else sb.Append("<div class='row'><span class='lbl' style='font-style:italic;'>No troops found.</span></div>");
                sb.Append("</div>");

                sb.Append("<div class='card'><div class='card-header'>🛡️ Fortifications</div>");
                if (defs != null && defs.Any()) foreach (var kv in defs) sb.Append($"<div class='row'><span class='lbl'>{WebUtility.HtmlEncode(FormatName(kv.Key))}</span><span class='val'>{FormatNumber(kv.Value)}</span></div>");
                else sb.Append("<div class='row'><span class='lbl' style='font-style:italic;'>No defenses found.</span></div>");
                sb.Append("</div>");

                sb.Append("<div class='card'><div class='card-header'>🔬 Technologies</div>");
                // Tech values are shown as levels, not grouped counts, so 7 renders as "Lv 7".
                if (techs != null && techs.Any()) foreach (var kv in techs) sb.Append($"<div class='row'><span class='lbl'>{WebUtility.HtmlEncode(FormatName(kv.Key))}</span><span class='val'>Lv {kv.Value}</span></div>");
                else sb.Append("<div class='row'><span class='lbl' style='font-style:italic;'>No tech scanned.</span></div>");
                sb.Append("</div>");

                sb.Append("<div class='card'><div class='card-header'>🏠 Buildings (Levels)</div>");
                // Building values are kept as strings and encoded as given, without number
                // formatting.
                if (buildings != null && buildings.Any()) foreach (var kv in buildings) sb.Append($"<div class='row'><span class='lbl'>{WebUtility.HtmlEncode(FormatName(kv.Key))}</span><span class='val'>{WebUtility.HtmlEncode(kv.Value)}</span></div>");
                else sb.Append("<div class='row'><span class='lbl' style='font-style:italic;'>No buildings scanned.</span></div>");
                sb.Append("</div>");

                sb.Append("</div>");
            }
            else
            {
                // Battle rows are read as 1 for a victory. Every other value renders as a defeat.
                bool isVictory = Convert.ToInt32(row["isVictory"]) == 1;
                string vicColor = isVictory ? "#4CAF50" : "#F44336";
                string vicText = isVictory ? "VICTORY" : "DEFEAT";

                string bType = row.Table.Columns.Contains("battleType") && row["battleType"] != DBNull.Value ? row["battleType"].ToString() : "BattleAttack";
                // Any battle type containing "Defen" or "Alliance" is labelled a defense report.
                // Everything else, including the default "BattleAttack" used when the column is
                // absent, is labelled an attack.
                string reportCategory = bType.IndexOf("Defen", StringComparison.OrdinalIgnoreCase) >= 0 || bType.IndexOf("Alliance", StringComparison.OrdinalIgnoreCase) >= 0 ? "Defense" : "Attack";

                sb.Append($"<div class='rpt-header' style='border-bottom: 2px solid {vicColor}; border-radius: 0 0 8px 8px;'><div style='display:flex; justify-content:space-between; align-items:center;'>");
                sb.Append($"<h2 style='margin:0 auto; color:{vicColor}; text-transform:uppercase;'>{reportCategory} REPORT: {vicText}</h2></div></div>");

                // The casualties document holds three optional objects, Attacker, Defender and
                // Meta. Each is rendered only if present, and the documents are disposed when this
                // block ends.
                using var casualties = JsonDocument.Parse(GetJson("casualtiesJson"));
                using var loot = JsonDocument.Parse(GetJson("lootJson"));

                sb.Append("<div class='flex-board'>");

                // Only the defender's card includes fortifications. The combatant names are
                // HTML-encoded here because RenderCombatantCard inserts the title as given.
                if (casualties.RootElement.TryGetProperty("Attacker", out var attCasu))
                    RenderCombatantCard($"⚔️ Attacker: {WebUtility.HtmlEncode(row["attacker"].ToString())}", attCasu, false, "attackerHeroJson");
                if (casualties.RootElement.TryGetProperty("Defender", out var defCasu))
                    RenderCombatantCard($"🛡️ Defender: {WebUtility.HtmlEncode(row["defender"].ToString())}", defCasu, true, "defenderHeroJson");

                sb.Append("<div class='card'><div class='card-header'>📦 Loot Plundered</div>");
                if (loot.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object && loot.RootElement.EnumerateObject().Any())
                    foreach (var prop in loot.RootElement.EnumerateObject())
                    {
                        // Food, Wood, Stone and Iron get their own icons. Any other resource name,
                        // gold included, falls back to the gold icon.
                        string resIcon = prop.Name == "Food" ? "🌾" : prop.Name == "Wood" ? "🪵" : prop.Name == "Stone" ? "🪨" : prop.Name == "Iron" ? "⛏️" : "🟡";
                        // Loot values must be JSON numbers, because GetInt64 is read from each
                        // property directly.
                        sb.Append($"<div class='row'><span class='lbl'>{resIcon} {WebUtility.HtmlEncode(prop.Name)}</span><span class='val' style='color:#4CAF50;'>{FormatNumber(prop.Value.GetInt64())}</span></div>");
                    }
                else sb.Append("<div class='row'><span class='lbl' style='font-style:italic;'>No resources looted.</span></div>");
                sb.Append("</div>");

                // Defaults shown when Meta is absent: one round, zero honor, zero injured, no
                // seizure, no hero exp and no items.
                string rounds = "1", honor = "0", injPerc = "0";
                bool city = false;
                long heroXp = 0;
                string items = "";

                if (casualties.RootElement.TryGetProperty("Meta", out var meta))
                {
                    rounds = meta.TryGetProperty("Rounds", out var r) ? r.GetString() ?? "1" : "1";
                    // Meta values arrive as JSON strings. Honor is accepted only if it parses as a
                    // long, which keeps the long.Parse below safe because honor is then either "0"
                    // or a parsed number.
                    if (meta.TryGetProperty("Honor", out var h) && long.TryParse(h.GetString(), out long hParsed)) honor = hParsed.ToString();
                    injPerc = meta.TryGetProperty("InjuredPer", out var ip) ? ip.GetString() ?? "0" : "0";
                    city = meta.TryGetProperty("IsSeize", out var ic) && ic.GetBoolean();
                    if (meta.TryGetProperty("HeroExp", out var xp) && long.TryParse(xp.GetString(), out long xpVal)) heroXp = xpVal;
                    items = meta.TryGetProperty("ItemsWon", out var iw) ? iw.GetString() ?? "" : "";
                }

                // Works out to white for zero honor, red for a negative value and green for a
                // positive one.
                string honorCol = honor != "0" && (honor.StartsWith("-") ? "#F44336" : "#4CAF50") is var c ? c : "#fff";

                sb.Append("<div class='card'><div class='card-header'>📊 Battle Statistics</div>");
                sb.Append($"<div class='row'><span class='lbl'>⏱️ Rounds</span><span class='val'>{WebUtility.HtmlEncode(rounds)}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>🎖️ Honor</span><span class='val' style='color:{honorCol};'>{FormatNumber(long.Parse(honor))}</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>❤️ Injured</span><span class='val'>{WebUtility.HtmlEncode(injPerc)}%</span></div>");
                sb.Append($"<div class='row'><span class='lbl'>✨ Hero Exp</span><span class='val' style='color:#00BFFF;'>{FormatNumber(heroXp)}</span></div>");

                if (!string.IsNullOrWhiteSpace(items))
                {
                    // ItemsWon is a comma-separated list of key=count pairs, for example
                    // "hero.loyalty.1=3,player.item.stoneoffinding=2". Entries without exactly one
                    // '=' are skipped.
                    string[] parsedItems = items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> formattedItems = new List<string>();
                    foreach (string pi in parsedItems)
                    {
                        string[] kv = pi.Split('=');
                        if (kv.Length == 2)
                        {
                            // Known item keys are swapped for display names first. Then the
                            // remaining box and queue prefixes are stripped and dots become
                            // spaces, so unmapped keys still read as words.
                            string iName = kv[0]
                                .Replace("player.box.gambling.3", "Aries Amulet")
                                .Replace("player.queue.building", "Michelangelo's Script")
                                .Replace("player.item.stoneoffinding", "Stone of Finding")
                                .Replace("hero.loyalty.1", "Cross Medal").Replace("hero.loyalty.2", "Rose Medal")
                                .Replace("hero.loyalty.3", "Lion Medal").Replace("hero.loyalty.4", "Honor Medal")
                                .Replace("hero.loyalty.5", "Courage Medal").Replace("hero.loyalty.6", "Wisdom Medal")
                                .Replace("hero.loyalty.7", "Freedom Medal").Replace("hero.loyalty.8", "Justice Medal")
                                .Replace("hero.loyalty.9", "Nation Medal")
                                .Replace("player.box.", "").Replace("player.queue.", "").Replace(".", " ");

                            // Lowercasing before title-casing normalizes mixed case. For example,
                            // "Stone of Finding" becomes "Stone Of Finding", giving "Stone Of
                            // Finding x2".
                            iName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(iName.ToLower());
                            formattedItems.Add($"{iName} x{kv[1]}");
                        }
                    }
                    sb.Append($"<div class='row'><span class='lbl'>🎁 Items Won</span><span class='val' style='color:#FFD700;'>{WebUtility.HtmlEncode(string.Join(", ", formattedItems))}</span></div>");
                }
                if (city) sb.Append("<div class='row'><span class='lbl'>🚩 City Seized</span><span class='val' style='color:#4CAF50; font-weight:bold;'>YES</span></div>");
                sb.Append("</div>");

                sb.Append("</div>");
            }

            sb.Append("</div>");

            sb.Append("<script>function toggleFav() { ");
            sb.Append("let payload = JSON.stringify({}); ");
            // Server, id and type are URI-escaped into the query. The favorite route reads these
            // values, since the body is an empty JSON object.
            string favUrl = $"/reports/favorite?server={Uri.EscapeDataString(server)}&id={Uri.EscapeDataString(reportId)}&type={Uri.EscapeDataString(type)}";
            // Serializing the URL yields a quoted, escaped JavaScript string literal, so it can be
            // embedded in the script safely as a literal.
            sb.Append($"fetch({JsonSerializer.Serialize(favUrl)}, {{ method: 'POST', body: payload }})");
            sb.Append(".then(r => r.json()).then(data => { ");
            sb.Append("let btn = document.getElementById('favBtn'); ");
            sb.Append("btn.innerText = data.isFavorite ? '⭐ Favorited' : '☆ Favorite'; ");
            sb.Append("btn.style.color = data.isFavorite ? '#FFD700' : '#aaa'; ");
            sb.Append("}); } ");

            // Builds the title sent with a shared report. Scout titles name the scouter, target
            // lord and city, and battle titles reuse the two header names.
            var sharePageTitle = isScout ? $"{server} scout report:  {GetString("attackerName")} scout on {GetString("targetLord")} city {defCity} ({defCoords})" : $"Battle: {topLeftName} vs {topRightName} ({defCoords})";


            sb.Append("function shareReport() { ");
            sb.Append("let btn = document.getElementById('shareBtn'); ");
            // The button is disabled while uploading so repeated clicks cannot send several share
            // requests.
            sb.Append("if (btn.disabled) return; btn.disabled = true; btn.style.cursor = 'not-allowed'; ");
            sb.Append("btn.innerText = '⏳ Uploading...'; ");
            // Shares a copy of the rendered report container with its buttons removed. The live
            // page keeps its buttons, and the shared HTML carries no controls that would call back
            // to this server.
            sb.Append("let container = document.querySelector('.rpt-container').cloneNode(true); ");
            sb.Append("container.querySelectorAll('button').forEach(b => b.remove()); ");
            sb.Append("let fullHtml = \"<div class='rpt-container'>\" + container.innerHTML + \"</div>\"; ");
            // Every server-side value is embedded through JSON serialization so it lands as a
            // valid JavaScript literal.
            sb.Append($"let payload = JSON.stringify({{ title: {JsonSerializer.Serialize(sharePageTitle)}, html: fullHtml, server: {JsonSerializer.Serialize(server)}, type: {JsonSerializer.Serialize(type)}, id: {JsonSerializer.Serialize(reportId)} }}); ");
            // This posts to this handler's own share route, which relays the body to the remote
            // service and returns its JSON response unchanged.
            sb.Append($"fetch('/reports/share', {{ method: 'POST', body: payload }}) ");
            sb.Append(".then(r => r.json()).then(data => { ");
            sb.Append("if(data.success) { ");
            // The returned URL is copied with a hidden textarea and execCommand. If copying
            // throws, a prompt shows the URL so it can be copied by hand.
            sb.Append("  let ta = document.createElement('textarea'); ta.value = data.url; ta.style.position = 'fixed'; ta.style.opacity = '0'; document.body.appendChild(ta); ta.select(); ");
            sb.Append("  try { document.execCommand('copy'); } catch(e) { window.prompt('Browser blocked auto-copy. Copy link manually:', data.url); } ");
            sb.Append("  document.body.removeChild(ta); ");
            sb.Append("  btn.disabled = false; btn.style.cursor = 'pointer'; ");
            sb.Append("  btn.innerText = '🔗 Open WP Post'; btn.style.color = '#4CAF50'; ");
            // After a successful share, the button's handler changes from uploading to opening the
            // shared post, so a second click does not upload again.
            sb.Append("  btn.onclick = function() { window.open(data.url, '_blank'); }; ");
            sb.Append("} else { ");
            sb.Append("  btn.disabled = false; btn.style.cursor = 'pointer'; btn.innerText = '❌ Failed'; alert(data.error); ");
            sb.Append("} ");
            sb.Append("}).catch((e) => { ");
            sb.Append("  btn.disabled = false; btn.style.cursor = 'pointer'; btn.innerText = '❌ Error'; alert(e); ");
            sb.Append("}); }");

            sb.Append("</script></body></html>");

            return (sb.ToString(), 200, "text/html; charset=utf-8");

            // Local helpers capture the row and StringBuilder of the enclosing call. They are only
            // valid after the null check, because they read the row without testing it.
            string GetString(string col)
            {
                // Missing columns and database nulls both become "Unknown". Comparisons such as
                // defName == "Unknown" rely on this value.
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return "Unknown";
                return row[col].ToString();
            }

            string GetJson(string col)
            {
                // Missing, null, empty and whitespace-only values all become "{}", so callers can
                // always parse the result as JSON.
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return "{}";
                string json = row[col].ToString().Trim();
                return !string.IsNullOrEmpty(json) ? json : "{}";
            }

            string GetLocalTime(string col)
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return "Unknown";
                // Stored times are treated as UTC whatever kind they parse as, then shown in the
                // server's local time zone. Values that do not parse are shown as stored.
                if (DateTime.TryParse(row[col].ToString(), out DateTime parsed))
                {
                    DateTime utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                    return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                }
                return row[col].ToString();
            }

            string RenderHeroCard(string jsonCol, bool isDefender)
            {
                string heroJson = GetJson(jsonCol);
                // No hero data means no card at all, so the caller appends an empty string.
                if (heroJson == "{}" || string.IsNullOrWhiteSpace(heroJson)) return "";

                var hero = JsonSerializer.Deserialize<Dictionary<string, string>>(heroJson);
                if (hero == null || !hero.Any()) return "";

                // Hero dictionaries may use either of two key spellings. A hero without any name
                // key is not rendered.
                string heroName = hero.ContainsKey("heroName") ? hero["heroName"] : hero.ContainsKey("name") ? hero["name"] : "Unknown";
                if (heroName == "Unknown") return "";

                string heroLevel = hero.ContainsKey("heroLevel") ? hero["heroLevel"] : hero.ContainsKey("level") ? hero["level"] : "?";

                List<string> stats = new List<string>();
                // Stats are optional, and each has an alternative key name. For example,
                // {"attack":"90","politics":"40"} renders "Att: 90 | Pol: 40".
                if (hero.ContainsKey("attack")) stats.Add("Att: " + hero["attack"]);
                else if (hero.ContainsKey("combat")) stats.Add("Att: " + hero["combat"]);
                if (hero.ContainsKey("intelligence")) stats.Add("Int: " + hero["intelligence"]);
                if (hero.ContainsKey("politics")) stats.Add("Pol: " + hero["politics"]);
                else if (hero.ContainsKey("management")) stats.Add("Pol: " + hero["management"]);
                string statLine = stats.Count > 0 ? string.Join(" | ", stats) : "";

                // The image file name is taken from the first URL-like key found. The small-icon
                // variant is used by ensuring the base name ends in "s", so a URL ending
                // "faceB07.png" gives "faceB07s.png", and "faceA01s.png" is used when no URL
                // exists.
                string logoUrl = hero.ContainsKey("heroUrl") ? hero["heroUrl"] : hero.ContainsKey("logoUrl") ? hero["logoUrl"] : hero.ContainsKey("logo") ? hero["logo"] : hero.ContainsKey("url") ? hero["url"] : "";
                string faceFile = "faceA01s.png";
                if (!string.IsNullOrWhiteSpace(logoUrl))
                {
                    string baseName = Path.GetFileNameWithoutExtension(logoUrl);
                    if (!baseName.EndsWith("s", StringComparison.OrdinalIgnoreCase)) baseName += "s";
                    faceFile = baseName + ".png";
                }

                string direction = isDefender ? "row-reverse" : "row";
                string textAlign = isDefender ? "right" : "left";
                string imgMargin = isDefender ? "margin-left:10px;" : "margin-right:10px;";

                // The image's onerror handler hides it when no matching icon file exists, leaving
                // only the text block.
                return "\r\n                    <div style='display:flex; flex-direction:" + direction + "; align-items:center; margin-top:10px; background:#2a2a2a; border-radius:6px; padding:6px 10px; border:1px solid #444; width:fit-content;'>" +
                       "\r\n                        <img src='/images/icon/player/" + WebUtility.HtmlEncode(faceFile) + "' style='width:45px; height:45px; border-radius:4px; " + imgMargin + " background:#111;' onerror=\"this.style.display='none'\" />" +
                       "\r\n                        <div style='text-align:" + textAlign + "; line-height:1.3;'>" +
                       "\r\n                            <div style='color:#FFD700; font-weight:bold; font-size:15px;'>" + WebUtility.HtmlEncode(heroName) + " <span style='color:#ccc; font-weight:normal; font-size:12px;'>(Lv " + WebUtility.HtmlEncode(heroLevel) + ")</span></div>" +
                       "\r\n                            <div style='color:#aaa; font-size:12px;'>" + WebUtility.HtmlEncode(statLine) + "</div>" +
                       "\r\n                        </div>" +
                       "\r\n                    </div>";
            }

            void RenderCombatantCard(string title, JsonElement parentObj, bool includesForts, string heroJsonStr)
            {
                sb.Append("<div class='card'>");
                sb.Append("<div class='card-header'>" + title + "</div>");
                sb.Append("<table style='width:100%; text-align:right; border-collapse:collapse; background:#252525;'>");
                sb.Append("<tr style='background:#303030; color:#aaa; font-size:12px; border-bottom:1px solid #444;'>");
                sb.Append("<th style='text-align:left; padding:8px 12px;'>Unit</th><th style='padding:8px;'>Sent</th><th style='padding:8px;'>Lost</th><th style='padding:8px 12px;'>Survived</th></tr>");

                // The set collects every unit name that appears in any source once, so a unit
                // listed in both Sent and Lost produces a single row.
                HashSet<string> units = new HashSet<string>();
                // If a property is missing, the out variable stays a default element whose kind is
                // not Object. The count lookups below then read zero for it.
                if (parentObj.TryGetProperty("Sent", out var sent) && sent.ValueKind == JsonValueKind.Object)
                    foreach (var p in sent.EnumerateObject()) units.Add(p.Name);
                if (parentObj.TryGetProperty("Lost", out var lost) && lost.ValueKind == JsonValueKind.Object)
                    foreach (var p in lost.EnumerateObject()) units.Add(p.Name);
                if (includesForts)
                {
                    if (parentObj.TryGetProperty("Forts", out var forts) && forts.ValueKind == JsonValueKind.Object)
                        foreach (var p in forts.EnumerateObject()) units.Add(p.Name);
                    if (parentObj.TryGetProperty("FortsLost", out var fortsLost) && fortsLost.ValueKind == JsonValueKind.Object)
                        foreach (var p in fortsLost.EnumerateObject()) units.Add(p.Name);
                }

                if (units.Count == 0)
                {
                    sb.Append("<tr><td colspan='4' style='text-align:center; padding:15px; font-style:italic; color:#aaa;'>No units involved.</td></tr>");
                }
                else
                {
                    foreach (string unit in units)
                    {
                        // Names in this fixed list are looked up in Forts and FortsLost instead of
                        // Sent and Lost. Other fortification names fall back to the troop sources.
                        bool isFort = unit == "Traps" || unit == "Abatis" || unit == "Archer Towers" || unit == "Rolling Logs" || unit == "Trebuchets";
                        JsonElement sentSrc = isFort ? (parentObj.TryGetProperty("Forts", out var fs) ? fs : default) : sent;
                        JsonElement lostSrc = isFort ? (parentObj.TryGetProperty("FortsLost", out var fl) ? fl : default) : lost;

                        long sentCount = sentSrc.ValueKind == JsonValueKind.Object && sentSrc.TryGetProperty(unit, out var sv) ? sv.GetInt64() : 0L;
                        long lostCount = lostSrc.ValueKind == JsonValueKind.Object && lostSrc.TryGetProperty(unit, out var lv) ? lv.GetInt64() : 0L;
                        // Survived is sent minus lost, for example 1000 sent and 250 lost gives
                        // 750. Units found only in Lost show zero sent and a negative survivor
                        // count.
                        long survived = sentCount - lostCount;
                        string lostColor = lostCount > 0 ? "#F44336" : "#fff";

                        sb.Append("<tr style='border-bottom:1px dotted #3a3a3a;'>");
                        sb.Append("<td style='text-align:left; padding:8px 12px; color:#ccc;'>" + WebUtility.HtmlEncode(unit) + "</td>");
                        sb.Append("<td class='val' style='padding:8px;'>" + FormatNumber(sentCount) + "</td>");
                        sb.Append("<td class='val' style='padding:8px; color:" + lostColor + ";'>" + FormatNumber(lostCount) + "</td>");
                        sb.Append("<td class='val' style='padding:8px 12px;'>" + FormatNumber(survived) + "</td></tr>");
                    }
                }
                sb.Append("</table></div>");
            }
        }

        /// <summary>
        /// Uses the current culture's group separator with no decimals, so 1234567 becomes
        /// "1,234,567" in an English culture.
        /// </summary>
        internal static string FormatNumber(long n) => n.ToString("N0");
        /// <summary>
        /// Capitalizes only the first character, so "archer" becomes "Archer" and "archerTower"
        /// becomes "ArcherTower". Blank keys become "Unknown", and any key containing "unknown" in
        /// any case becomes "Unidentified Defenses".
        /// </summary>
        internal static string FormatName(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "Unknown";
            if (key.ToLower().Contains("unknown")) return "Unidentified Defenses";
            return char.ToUpper(key[0]) + key.Substring(1);
        }
    }
}
