/*
 * Drains queued raw game reports from per-server databases on a background loop, turns them into
 * parsed scout and battle records, and raises alerts for defensive events and for pending
 * whale-alert requests. Each pass gathers server names from accounts and from data files, asks the
 * database for each server's queued rows with a limit of 10, and hands every row to
 * ProcessSingleReportAsync. A row is deleted only when that call returns true; false leaves it for
 * a later pass. Missing map intel delays a report while a tile scan is queued, and network
 * failures retry per report and can trip a process-wide cooldown. Downloads rotate through a
 * direct connection and stored proxies, reusing one HttpClient for each entry, and static
 * dictionaries hold throttle times and retry counts shared by every instance in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>
    /// Start launches the worker loop, and Stop or Dispose ends it; Dispose also releases every
    /// pooled HttpClient, so a disposed instance should not be started again.
    /// </summary>
    public class ReportProcessorService : IDisposable
    {
        private readonly DatabaseManager _dbManager;
        /// <summary>
        /// Called with a level, a message, a source tag (always "ReportEngine" here) and an
        /// exception, which is null when there is none.
        /// </summary>
        private readonly Action<LogLevel, string, string, Exception> _logAction;
        /// <summary>
        /// Built in the constructor on the same database manager; used for incoming-scout and
        /// defense alerts and for whale-alert scout messages.
        /// </summary>
        private readonly NotificationService _notificationService;

        /// <summary>
        /// Non-null while the worker runs; Start checks it to stay idempotent, and Stop sets it
        /// back to null so Start can run again.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The loop task, kept only so Stop can wait on it for a bounded time.
        /// </summary>
        private Task? _workerTask;

        /// <summary>
        /// Guards both _proxyIndex and _httpClientPool; Dispose takes the same lock before
        /// releasing clients.
        /// </summary>
        private readonly object _proxyLock = new();
        /// <summary>
        /// Starts at -1 so that the first increment selects index 0, which is always the direct
        /// connection.
        /// </summary>
        private int _proxyIndex = -1;

        /// <summary>
        /// One client per rotation entry, keyed by the proxy string ignoring case; clients are
        /// created on first use and kept until Dispose.
        /// </summary>
        private readonly Dictionary<string, HttpClient> _httpClientPool = new(StringComparer.OrdinalIgnoreCase);

        // --- STATIC DICTIONARIES ---
        private static readonly ConcurrentDictionary<string, DateTime> _scoutThrottleCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Attempt counts for reports held back while map intel is missing, keyed "{server}_{hash
        /// of the raw html}_{suffix}" with SD, CR or SXML for the three waiting points; each waits
        /// for at most 36 attempts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _intelRetries = new();
        /// <summary>
        /// Network failure counts keyed "{server}_{reportId}"; the third failure drops the report
        /// and feeds the circuit breaker.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _networkRetries = new(StringComparer.OrdinalIgnoreCase);

        // --- CIRCUIT BREAKER STATE ---
        private static DateTime? _globalCooldownUntil = null;
        /// <summary>
        /// Counts reports dropped after three network failures with no success in between; a
        /// success resets it, and so does the expiry of the cooldown that it triggers once it
        /// reaches the configured maximum.
        /// </summary>
        private static int _consecutiveDroppedReports = 0;

        /// <summary>
        /// Only stores dependencies; no work starts until Start is called.
        /// </summary>
        public ReportProcessorService(DatabaseManager dbManager, Action<LogLevel, string, string, Exception> logAction)
        {
            _dbManager = dbManager;
            _logAction = logAction;
            _notificationService = new NotificationService(_dbManager);
        }

        public void Start()
        {
            // A second Start while running does nothing, so no duplicate loop is ever created.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            // The token is also passed to Task.Run, so a cancellation before the task is scheduled
            // means the loop never runs.
            _workerTask = Task.Run(() => ProcessLoopAsync(_cts.Token), _cts.Token);
            _logAction(LogLevel.Info, "Background Report Processor & Whale Hunter Engine started.", "ReportEngine", null);
        }

        /// <summary>
        /// Waits at most 2 seconds; if the loop is still mid-download it keeps running after the
        /// source is disposed until its next token check or delay.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
            // Wait throws AggregateException when the task ends cancelled or faulted; that is
            // swallowed because cancellation is the expected way to end.
            try { _workerTask?.Wait(2000); } catch { }
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Runs one pass per iteration: cooldown check, server discovery, queue draining, whale
        /// alerts, then a 5-second delay. Exceptions inside a pass are logged and the loop
        /// continues, while a cancellation during the delay at the end of the iteration sits
        /// outside the try, so it escapes and ends the task.
        /// </summary>
        private async Task ProcessLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // --- CIRCUIT BREAKER CHECK ---
                    if (_globalCooldownUntil.HasValue)
                    {
                        // The cooldown uses local time, the same clock used when it is set in the
                        // network failure handler. While it is active, neither reports nor whale
                        // alerts are processed, and the check repeats every 10 seconds.
                        if (DateTime.Now < _globalCooldownUntil.Value)
                        {
                            await Task.Delay(10000, token); // Sleep short, check again
                            continue;
                        }
                        else
                        {
                            // Both breaker values are cleared together, so the next tripping needs
                            // a fresh run of consecutive drops.
                            _globalCooldownUntil = null;
                            _consecutiveDroppedReports = 0;
                            _logAction(LogLevel.Info, "[Report Engine] Global cooldown expired. Resuming Evony XML requests...", "ReportEngine", null);
                        }
                    }

                    // The set ignores case, and account server names are also lowercased and
                    // trimmed, so " ABC " and "abc" give one entry.
                    HashSet<string> distinctServers = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in _dbManager.GetAllAccounts())
                    {
                        if (!string.IsNullOrWhiteSpace(p.Server))
                            distinctServers.Add(p.Server.ToLower().Trim());
                    }

                    // Servers that only have a data file still get processed. The name is the
                    // second underscore-separated piece of the lowercased file name:
                    // "Server_Abc_old.db" gives parts server, abc, old, so "abc" is added.
                    string dataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    if (System.IO.Directory.Exists(dataDir))
                    {
                        foreach (var file in System.IO.Directory.GetFiles(dataDir, "server_*.db"))
                        {
                            string[] parts = System.IO.Path.GetFileNameWithoutExtension(file).ToLower().Split('_');
                            if (parts.Length >= 2) distinctServers.Add(parts[1]);
                        }
                    }

                    // The continue skips the delay at the end of the loop, so an idle pass waits
                    // only these 5 seconds.
                    if (distinctServers.Count == 0)
                    {
                        await Task.Delay(5000, token);
                        continue;
                    }

                    foreach (var currentServer in distinctServers)
                    {
                        if (token.IsCancellationRequested) break;

                        // Rows are processed one at a time in the order returned, each awaited
                        // before the next.
                        DataTable rawQueue = _dbManager.GetUnprocessedReports(currentServer, 10);

                        foreach (DataRow row in rawQueue.Rows)
                        {
                            if (token.IsCancellationRequested) break;

                            // Missing or DBNull column values all become empty strings here, which
                            // later fail every type and pattern check.
                            long dbId = Convert.ToInt64(row["Id"]);
                            string html = row["rawHtml"]?.ToString() ?? "";
                            string type = row["reportType"]?.ToString() ?? "";
                            string botEmail = row["botEmail"]?.ToString() ?? "";

                            bool isFinished = await ProcessSingleReportAsync(currentServer, html, type, botEmail);

                            // Only a true result removes the row; false keeps it so the same html
                            // is read and processed again on a later pass.
                            if (isFinished)
                            {
                                _dbManager.DeleteUnprocessedReport(currentServer, dbId);
                            }
                        }
                    }

                    // Runs after every server's queue, once per pass, with the same token.
                    await ProcessWhaleAlertsAsync(token);
                }
                catch (Exception ex)
                {
                    // Cancellation raised by a delay inside the pass also lands here and is logged
                    // as an error before the final delay ends the loop.
                    _logAction(LogLevel.Error, $"Error in Report Loop: {ex.Message}", "ReportEngine", ex);
                }

                await Task.Delay(5000, token);
            }
        }

        /// <summary>
        /// Picks the next rotation entry, gets or creates its client and downloads the URL as a
        /// string. Exceptions are not caught here: the caller's handler treats HttpRequestException
        /// and TaskCanceledException, including the 30-second client timeout, as network failures
        /// and retries.
        /// </summary>
        private async Task<string> FetchXmlWithRotatingProxyAsync(string url)
        {
            var proxies = _dbManager.GetAllProxies();

            // The local connection is always the first entry in the rotation
            List<string> availableProxies = new List<string> { "LOCAL" };
            // The list is rebuilt on every call from the stored proxies with blank addresses
            // skipped. With stored proxies A and B the list is LOCAL, A, B, and successive calls
            // use LOCAL, A, B, LOCAL and so on.
            availableProxies.AddRange(proxies.Select(p => p.ProxyAddress).Where(p => !string.IsNullOrWhiteSpace(p)));
            // DO NOT shuffle here, let it rotate

            string currentProxy;
            HttpClient activeClient;

            lock (_proxyLock)
            {
                _proxyIndex++;
                // If the list shrank since the last call, an index past the end wraps to 0 rather
                // than throwing.
                if (_proxyIndex >= availableProxies.Count) _proxyIndex = 0;
                currentProxy = availableProxies[_proxyIndex];
            }

            // --- CLIENT POOL LOGIC ---
            lock (_proxyLock)
            {
                // The lookup and insert happen under the lock so two concurrent callers cannot
                // create two clients for one entry.
                if (!_httpClientPool.TryGetValue(currentProxy, out activeClient!))
                {
                    var handler = new HttpClientHandler();

                    if (currentProxy == "LOCAL")
                    {
                        // UseProxy false keeps any system proxy settings from being applied to the
                        // direct connection.
                        handler.UseProxy = false;
                    }
                    else
                    {
                        string fullProxy = currentProxy.Contains("://") ? currentProxy : $"http://{currentProxy}";
                        handler.Proxy = new WebProxy(fullProxy);
                        handler.UseProxy = true;
                    }

                    // A request longer than 30 seconds throws TaskCanceledException, which the
                    // report handler counts as a network failure.
                    activeClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                    _httpClientPool[currentProxy] = activeClient;
                }
            }
            // -------------------------

            _logAction(LogLevel.Debug, $"[ReportEngine] Fetching XML via: {currentProxy}", "ReportEngine", null);

            // Execute async WITHOUT the lock so parallel requests can happen
            return await activeClient.GetStringAsync(url);
        }

        /// <summary>
        /// Takes five pending requests and keeps only WHALE_ALERT ones; other types among those
        /// five are left untouched. Each alert is marked Processing, its payload read, enriched
        /// from a stored scout report when one exists, turned into an HTML-formatted message with
        /// links, sent unless muted, and marked Completed; any exception marks it Failed with the
        /// message.
        /// </summary>
        private async Task ProcessWhaleAlertsAsync(CancellationToken token)
        {
            var pending = _dbManager.GetPendingPokeRequests(5)
                .Where(p => p.RequestType == "WHALE_ALERT")
                .ToList();

            foreach (var alert in pending)
            {
                if (token.IsCancellationRequested) break;
                try
                {
                    _dbManager.UpdatePokeRequestStatus(alert.Id, "Processing");

                    // The payload needs all seven properties: GetProperty throws
                    // KeyNotFoundException when one is absent and GetInt64 throws on a non-number,
                    // both ending in Failed. The ?? defaults only apply when a property is JSON
                    // null.
                    using var payloadDocument = JsonDocument.Parse(alert.RequestPayload);
                    var payload = payloadDocument.RootElement;
                    string server = payload.GetProperty("Server").GetString() ?? "";
                    string reportId = payload.GetProperty("ReportId").GetString() ?? "";
                    string lord = payload.GetProperty("Lord").GetString() ?? "Unknown";
                    string alliance = payload.GetProperty("Alliance").GetString() ?? "Unknown";
                    string coords = payload.GetProperty("Coords").GetString() ?? "";
                    long reportBurn = payload.GetProperty("TotalBurn").GetInt64();
                    long reportRes = payload.GetProperty("TotalRes").GetInt64();

                    // These defaults are what the message shows when no stored scout row exists or
                    // the lookup fails.
                    long gold = 0, food = 0, wood = 0, stone = 0, iron = 0, loyalty = 0, population = 0;
                    string attackerName = "Unknown", attackerAlliance = "Unknown", defenderCity = "City";
                    string troopsJson = "{}", defenseJson = "{}";
                    // Today's UTC date is the fallback for the log file path; a parsable stored
                    // scout time replaces it.
                    string historicalDate = DateTime.UtcNow.ToString("yyyyMMdd");

                    // Errors from the database lookup and update are swallowed so the alert still
                    // goes out with payload values and defaults.
                    try
                    {
                        // Single quotes are doubled so the id can sit inside the quoted literal of
                        // the raw query text.
                        string safeReportId = reportId.Replace("'", "''");
                        DataTable scoutData = _dbManager.ExecuteRawQuery(server, $"SELECT * FROM ScoutReports WHERE reportId = '{safeReportId}'");
                        if (scoutData.Rows.Count > 0)
                        {
                            var row = scoutData.Rows[0];
                            // Each numeric column falls back to 0 when it holds DBNull.
                            gold = Convert.ToInt64(row["gold"] == DBNull.Value ? 0 : row["gold"]);
                            food = Convert.ToInt64(row["food"] == DBNull.Value ? 0 : row["food"]);
                            wood = Convert.ToInt64(row["wood"] == DBNull.Value ? 0 : row["wood"]);
                            stone = Convert.ToInt64(row["stone"] == DBNull.Value ? 0 : row["stone"]);
                            iron = Convert.ToInt64(row["iron"] == DBNull.Value ? 0 : row["iron"]);
                            loyalty = Convert.ToInt64(row["loyalty"] == DBNull.Value ? 0 : row["loyalty"]);
                            population = Convert.ToInt64(row["population"] == DBNull.Value ? 0 : row["population"]);

                            // The payload's lord and alliance are kept unless the stored row holds
                            // a value other than "Unknown".
                            if (row["targetLord"] != DBNull.Value && row["targetLord"].ToString() != "Unknown") lord = row["targetLord"].ToString()!;
                            if (row["targetAlliance"] != DBNull.Value && row["targetAlliance"].ToString() != "Unknown") alliance = row["targetAlliance"].ToString()!;

                            attackerName = row["attackerName"]?.ToString() ?? "Unknown";
                            attackerAlliance = row["attackerAlliance"]?.ToString() ?? "Unknown";
                            defenderCity = row["defenderCity"]?.ToString() ?? "City";
                            troopsJson = row["troops"]?.ToString() ?? "{}";
                            defenseJson = row["defenseJson"]?.ToString() ?? "{}";

                            if (row["scoutTime"] != DBNull.Value && DateTime.TryParse(row["scoutTime"].ToString(), out var parsedTime))
                            {
                                historicalDate = parsedTime.ToString("yyyyMMdd");
                            }

                            // Marks the stored scout row as a favorite once it has been used for
                            // an alert.
                            _dbManager.ExecuteRawQuery(server, $"UPDATE ScoutReports SET isFavorite = 1 WHERE reportId = '{safeReportId}'");
                        }
                    }
                    catch { }

                    // The log path uses the id without its one-letter prefix and two-character
                    // folders. A report id "s3f9a..." gives rawId "3f9a...", l1 "3f" and l2 "9a";
                    // ids shorter than needed use "00".
                    string rawId = reportId.Length > 1 ? reportId.Substring(1) : reportId;
                    string l1 = rawId.Length >= 2 ? rawId.Substring(0, 2) : "00";
                    string l2 = rawId.Length >= 4 ? rawId.Substring(2, 2) : "00";

                    // The game log links are built from the server name and the date; the
                    // third-party calculator link carries the XML link as its xml_url query value.
                    string baseUrl = $"http://battle{server}.evony.com";
                    string evonyIntel = $"{baseUrl}/logfile/{historicalDate}/{l1}/{l2}/{rawId}.xml";
                    string evonyReplay = $"{baseUrl}/default.html?logfile/{historicalDate}/{l1}/{l2}/{rawId}.xml";
                    string dxCalc = $"http://dxcalc.com/age1?load_xml=Load%20Report&xml_url={evonyIntel}";
                    string localIntel = $"http://intel-host.example:8025/reports/{server}/{historicalDate}/s{rawId}";

                    // The zone is a cell of a 4-by-4 grid of 200-unit squares: "450,130" gives
                    // (130/200)*4 + 450/200 = 0 + 2 = 2, the third name. Anything other than two
                    // integer parts, or a result outside 0 to 15 such as "100,900" giving 16,
                    // stays UNKNOWN.
                    string coordZone = "UNKNOWN";
                    string[] coordSplit = coords.Split(',');
                    if (coordSplit.Length == 2 && int.TryParse(coordSplit[0], out int _cx) && int.TryParse(coordSplit[1], out int _cy))
                    {
                        int zone = ((_cy / 200) * 4) + (_cx / 200);
                        string[] regions = { "FRIESLAND", "SAXONY", "NORTH MARCH", "BOHEMIA", "LOWER LORRAINE", "FRANCONIA", "THURINGIA", "MORAVIA", "UPPER LORRAINE", "SWABIA", "BAVARIA", "CARINTHIA", "BURGUNDY", "LOMBARDY", "TUSCANY", "ROMAGNA" };
                        if (zone >= 0 && zone < 16) coordZone = regions[zone];
                    }

                    // Keys match the full names produced by GetTroopName and GetDefenseName; units
                    // whose names are not in the map are left out of the summary.
                    var troopMap = new Dictionary<string, string>
                    {
                        { "Workers", "wo" }, { "Warriors", "w" }, { "Scouts", "s" }, { "Pikemen", "p" },
                        { "Swordsmen", "sw" }, { "Archers", "a" }, { "Cavalry", "c" }, { "Cataphracts", "cata" },
                        { "Transporters", "t" }, { "Ballistas", "b" }, { "Battering Rams", "r" }, { "Catapults", "cp" }
                    };
                    var defMap = new Dictionary<string, string>
                    {
                        { "Traps", "tra" }, { "Abatis", "ab" }, { "Archer Towers", "at" }, { "Rolling Logs", "rl" }, { "Trebuchets", "tre" }
                    };

                    string troopBlock = FormatUnitSummary(troopsJson, troopMap);
                    string defBlock = FormatUnitSummary(defenseJson, defMap);

                    var msg = new StringBuilder();

                    // --- TELEGRAM REFORMAT WITH MUTE LOGIC ---
                    string pAttAlly = WebUtility.HtmlEncode(attackerAlliance);
                    // Names are HTML-encoded because the message uses <b> and <a> tags; comparing
                    // the encoded values with "Unknown" still works since encoding leaves that
                    // word unchanged.
                    string pAttName = WebUtility.HtmlEncode(attackerName);
                    string pTargetLord = WebUtility.HtmlEncode(lord);
                    string pTargetAlliance = WebUtility.HtmlEncode(alliance);
                    string pTargetCity = WebUtility.HtmlEncode(defenderCity);

                    // The attacker's alliance appears in brackets only when it is known.
                    msg.AppendLine($"👀 <b>SCOUT REPORT:</b> {(pAttAlly != "Unknown" ? $"[{pAttAlly}] " : "")}{pAttName}");
                    msg.AppendLine($"{pTargetLord} {(pTargetAlliance != "Unknown" ? $"[{pTargetAlliance}]" : "")} {pTargetCity}({coords}) [{coordZone}]\n");
                    msg.AppendLine($"Loy: {loyalty} Pop: {FormatNumber(population)}");
                    msg.AppendLine($"Res: {FormatNumber(reportRes)} Burn: {FormatNumber(reportBurn)}/hr\n");
                    msg.AppendLine($"Resources:");
                    msg.AppendLine($"g: {FormatNumber(gold)} f: {FormatNumber(food)} w: {FormatNumber(wood)} s: {FormatNumber(stone)} i: {FormatNumber(iron)}\n");
                    msg.AppendLine($"Fortifications:");
                    msg.AppendLine($"{defBlock}\n");
                    msg.AppendLine($"Troops:");
                    msg.AppendLine($"{troopBlock}\n");
                    msg.AppendLine($"<a href=\"{evonyReplay}\">[evony]</a> <a href=\"{evonyIntel}\">[xml]</a> <a href=\"{dxCalc}\">[dxCalc]</a> <a href=\"{localIntel}\">[local]</a>");

                    // MUTE CHECK: Don't spam the user if this coordinate was already reported in the last 12 hours.
                    string throttleKey = $"{server}_{coords}";
                    // The key is "{server}_{coords}" in the shared throttle cache, which also
                    // holds SCAN_ and WAKE_ keys with their own windows. A send happens when no
                    // time is stored or 12 or more hours have passed: sent 11.5 hours ago means
                    // muted.
                    if (!_scoutThrottleCache.TryGetValue(throttleKey, out DateTime lastReportTime) || (DateTime.UtcNow - lastReportTime).TotalHours >= 12)
                    {
                        // This send is awaited, unlike the defense alerts, so a delivery failure
                        // reaches the catch below and marks the alert Failed.
                        await _notificationService.SendNotificationAsync(server, "scoutreports", msg.ToString().TrimEnd(), null, "");
                        // The mute time is recorded only after the send returns without throwing.
                        _scoutThrottleCache[throttleKey] = DateTime.UtcNow;
                        _logAction(LogLevel.Info, $"[Whale Hunter] Telegram payload delivered for {lord} @ {coords}", "ReportEngine", null);
                    }
                    else
                    {
                        _logAction(LogLevel.Debug, $"[Whale Hunter] Muted Telegram alert for {lord} @ {coords} (Already reported within 12h)", "ReportEngine", null);
                    }

                    // Muted alerts are also marked Completed, so they are not picked up again.
                    _dbManager.UpdatePokeRequestStatus(alert.Id, "Completed");
                    _logAction(LogLevel.Info, $"[Whale Hunter] Local payload delivered for {lord} @ {coords}", "ReportEngine", null);
                }
                catch (Exception ex)
                {
                    // The exception message is stored with the Failed status.
                    _dbManager.UpdatePokeRequestStatus(alert.Id, "Failed", ex.Message);
                    _logAction(LogLevel.Error, $"[Whale Hunter] Failed to process alert {alert.Id}: {ex.Message}", "ReportEngine", ex);
                }
            }
        }

        /// <summary>
        /// Returns true when the report is done with, meaning parsed and saved, deliberately
        /// dropped, or failed in a way not worth retrying, and false when it should be read again
        /// on a later pass, which happens while waiting for map intel or after a first or second
        /// network failure. Incoming scouts only alert; other reports are deduplicated by id,
        /// downloaded as XML and saved as scout or battle records, and Defense battles can also
        /// alert and queue a wake-up.
        /// </summary>
        private async Task<bool> ProcessSingleReportAsync(string server, string html, string type, string botEmail)
        {
            string reportId = "Unknown";
            string defTargetCoord = "";

            // 1. REGEX OVERRIDE
            if (html.IndexOf("DEFENSE Scout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The html text overrides the stored type. "DEFENSE Scout" is checked first
                // because it also contains "DEFENSE ", which would otherwise turn an incoming
                // scout into a Defense.
                type = "ScoutDefend";
            }
            else if (html.IndexOf("DEFENSE ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                type = "Defense";
            }

            // 2. Normalize C#-Native Battle Types
            if (type == "BattleAttack") type = "Attack";
            // After this, any type containing Attack, Defen or Battle in any case counts as a
            // battle. ScoutDefend also matches, but its branch returns before isBattle is used.
            if (type == "BattleAlliance" || type == "BattleDefend") type = "Defense";

            bool isBattle = type.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            type.IndexOf("Defen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            type.IndexOf("Battle", StringComparison.OrdinalIgnoreCase) >= 0;

            // Both default to "Unknown" and take the bot account's lord and alliance only when the
            // email maps to an account on this server with non-blank fields.
            string botAlliance = "Unknown";
            string pollingLord = "Unknown";

            if (!string.IsNullOrWhiteSpace(botEmail))
            {
                var botAcc = _dbManager.GetAccount(server, botEmail);
                if (botAcc != null)
                {
                    string loadedLord = !string.IsNullOrWhiteSpace(botAcc.Lordname) ? botAcc.Lordname : "Unknown";
                    pollingLord = loadedLord;

                    string loadedAlly = !string.IsNullOrWhiteSpace(botAcc.Alliance) ? botAcc.Alliance : "Unknown";
                    botAlliance = loadedAlly;
                }
            }

            // Everything that can download or parse sits in this try so its catch can tell network
            // failures, which retry, from other errors, which drop.
            try
            {
                // 3. SCOUT DEFENSE
                if (type == "ScoutDefend")
                {
                    // An incoming scout is never downloaded or saved; the branch only works out
                    // names and coordinates from the html and sends an alert.
                    string sSrc = "Unknown", sCoordA = "", sTdest = "Unknown", sCoordD = "";
                    // For "from Keep(120,340) to Home(455,610)" the lazy groups give sSrc "Keep",
                    // sCoordA "120,340", sTdest "Home" and sCoordD "455,610". The alliance pattern
                    // is the fallback and accepts either ATTACKED or SCOUTED.
                    var m = Regex.Match(html, @"from\s+(.*?)\((\d+,\d+)\)\s+to\s+(.*?)\((\d+,\d+)\)", RegexOptions.IgnoreCase);

                    if (m.Success)
                    {
                        sSrc = m.Groups[1].Value.Trim(); sCoordA = m.Groups[2].Value.Trim();
                        sTdest = m.Groups[3].Value.Trim(); sCoordD = m.Groups[4].Value.Trim();
                    }
                    else
                    {
                        var pvpMatch = Regex.Match(html, @"ALLIANCE:\s*(.*?)\((\d+,\d+)\).*?(?:ATTACKED|SCOUTED)\s+(.*?)\((\d+,\d+)\)", RegexOptions.IgnoreCase);
                        if (pvpMatch.Success)
                        {
                            sSrc = pvpMatch.Groups[1].Value.Trim(); sCoordA = pvpMatch.Groups[2].Value.Trim();
                            sTdest = pvpMatch.Groups[3].Value.Trim(); sCoordD = pvpMatch.Groups[4].Value.Trim();
                        }
                    }

                    // Intel is looked up only when at least one coordinate was found; otherwise
                    // the raw text is sent.
                    if (!string.IsNullOrEmpty(sCoordA) || !string.IsNullOrEmpty(sCoordD))
                    {
                        var intelA = _dbManager.GetMapIntelByCoords(server, sCoordA);
                        var intelD = _dbManager.GetMapIntelByCoords(server, sCoordD);

                        // Only missing intel for the scouting side holds the alert back; missing
                        // intel for the target just falls back to other names.
                        if (!string.IsNullOrEmpty(sCoordA) && intelA.Item1 == null)
                        {
                            // The key uses the hash of the html text, which is the same for the
                            // same text within one process run, so each pass of the same row finds
                            // the same count.
                            string retryKeyS = $"{server}_{html.GetHashCode()}_SD";
                            int attemptsS = _intelRetries.GetOrAdd(retryKeyS, 0);
                            // Attempts 0 to 35 return false. On the first pass the count is 0, a
                            // scan is queued and 1 is stored; when a pass finds 36 stored, the
                            // alert proceeds with the city name and the key is removed.
                            if (attemptsS < 36)
                            {
                                // A scan is queued only on the first attempt, and the 60-second
                                // SCAN_ throttle per coordinate means several reports about the
                                // same tile queue one scan per minute.
                                if (attemptsS == 0)
                                {
                                    string throttleKey = $"SCAN_{server}_{sCoordA}";
                                    if (!_scoutThrottleCache.TryGetValue(throttleKey, out DateTime lastScan) || (DateTime.UtcNow - lastScan).TotalSeconds > 60)
                                    {
                                        _scoutThrottleCache[throttleKey] = DateTime.UtcNow;
                                        // "ANY" is passed as given; the command is only queued
                                        // here, and the intel it produces is seen through
                                        // GetMapIntelByCoords on later passes.
                                        _dbManager.QueueCommand(server, "ANY", "SCAN_TILE", sCoordA);
                                        _logAction(LogLevel.Info, $"[Report Engine] Missing intel for Enemy Scouter at {sCoordA}. Dispatched SCAN_TILE and delaying alert...", "ReportEngine", null);
                                    }
                                }
                                _intelRetries[retryKeyS] = attemptsS + 1;
                                return false;
                            }
                            else
                            {
                                _logAction(LogLevel.Warning, $"[Report Engine] Swarm failed to scan {sCoordA} in time. Proceeding with Unknown scouter.", "ReportEngine", null);
                                _intelRetries.TryRemove(retryKeyS, out _);
                            }
                        }
                        else
                        {
                            // The count is cleared when intel exists or the scouting coordinate is
                            // empty, so a later report with the same text starts from zero.
                            _intelRetries.TryRemove($"{server}_{html.GetHashCode()}_SD", out _);
                        }

                        // Without a known lord, the attacker is shown as the city name with
                        // "(City)" appended.
                        string finalAttackerName = intelA.Item1 ?? $"{sSrc} (City)";
                        string attAlly = intelA.Item2 ?? "Unknown";

                        // --- DIPLOMACY CHECK (SCOUTS) ---
                        if (attAlly != "Unknown")
                        {
                            // The alliance is matched ignoring case. Neutral or Friendly drops the
                            // alert and returns true, so the row is deleted; hostile or unlisted
                            // alliances go on to the alert.
                            var diplomacy = _dbManager.GetDiplomacy(server).FirstOrDefault(d => d.Alliance.Equals(attAlly, StringComparison.OrdinalIgnoreCase));
                            if (diplomacy?.Relation != null && (diplomacy.Relation.Equals("Neutral", StringComparison.OrdinalIgnoreCase) || diplomacy.Relation.Equals("Friendly", StringComparison.OrdinalIgnoreCase)))
                            {
                                _logAction(LogLevel.Debug, $"[Report Engine] Dropped incoming scout from {finalAttackerName} [{attAlly}]. Reason: Diplomacy is {diplomacy.Relation}.", "ReportEngine", null);
                                return true;
                            }
                        }

                        // The scouting alliance shows as "[Unknown]" when missing; the target's
                        // alliance prefers the bot account's, then intel at the target tile.
                        string pAtk1 = attAlly != "Unknown" && !string.IsNullOrWhiteSpace(attAlly) ? $"[{attAlly}]" : "[Unknown]";
                        string pAtk2 = botAlliance != "Unknown" ? $"[{botAlliance}]" : (intelD.Item2 != null ? $"[{intelD.Item2}]" : "[Unknown]");
                        // The target lord prefers the polling account's lord, then intel at the
                        // target tile, then the target city name.
                        string pTargetLord = pollingLord != "Unknown" ? pollingLord : (intelD.Item1 ?? sTdest);

                        // Text parts are HTML-encoded for the tagged message; coordinates are
                        // inserted as matched, since the patterns only accept digits and a comma.
                        string line1 = $"{WebUtility.HtmlEncode(finalAttackerName)} {WebUtility.HtmlEncode(pAtk1)} {WebUtility.HtmlEncode(sSrc)}({sCoordA}) [{GetCoordZone(sCoordA)}]";
                        string line2 = $"{WebUtility.HtmlEncode(pTargetLord)} {WebUtility.HtmlEncode(pAtk2)} {WebUtility.HtmlEncode(sTdest)}({sCoordD}) [{GetCoordZone(sCoordD)}]";
                        string discordLog = $"<b>From:</b> {line1}\n<b>Target:</b> {line2}";
                        // Not awaited, so the method returns true without waiting for delivery and
                        // a delivery failure never reaches the catch below.
                        _ = _notificationService.SendNotificationAsync(server, "Defense", discordLog, "👀 ENEMY SCOUT DETECTED", botAlliance);
                    }
                    else
                    {
                        // Without coordinates, tags are stripped with the lazy "<.*?>" pattern and
                        // the remaining text is sent as the alert body.
                        string cleanHtml = Regex.Replace(html, "<.*?>", string.Empty).Trim();
                        _ = _notificationService.SendNotificationAsync(server, "Defense", $"👀 **SCOUT DETECTED:**\n{cleanHtml}", "Enemy Scout Alert", botAlliance);
                    }
                    // Apart from the intel wait above, an incoming scout always finishes on this
                    // pass.
                    return true;
                }

                // 4. STANDARD BATTLE / SCOUT TELEGRAM URL PARSING
                var match = Regex.Match(html, @"event:(http[^'\""]+)");
                // The link runs from "event:" up to the first quote; without one there is nothing
                // to download, so the report is finished without any record.
                if (!match.Success) return true;

                string eventUrl = match.Groups[1].Value;
                // Removing "default.html?" turns a replay page link into the direct XML file link,
                // so ".../default.html?logfile/..." becomes ".../logfile/...".
                string fullUrl = eventUrl.Replace("default.html?", "");
                var idMatch = Regex.Match(fullUrl, @"([a-fA-F0-9]{32})\.xml");
                // The 32 hex id from the XML file name is the dedupe key. Without one, a GUID
                // derived from the link stands in, so the same link always gives the same id. The
                // stored id is "s" or "b" followed by the 32 hex characters.
                string extractedHex = idMatch.Success ? idMatch.Groups[1].Value : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(fullUrl))).ToString("N");

                // Only the Scout type gets "s"; Attack, Defense and every other type get "b", so a
                // scout and a battle with the same hex never collide.
                string prefix = (type == "Scout") ? "s" : "b";
                reportId = $"{prefix}{extractedHex}";

                // An already stored record means the report is finished without a second download.
                if (isBattle && _dbManager.GetBattleReport(server, reportId) != null) return true;
                if (type == "Scout" && _dbManager.GetScoutReport(server, reportId) != null) return true;

                // These defaults remain when neither pattern matches; defTargetCoord is declared
                // at the top so the catch can log it.
                string attCity = "Unknown", myCoordinates = "", defCity = "Unknown";

                // The alliance format is chosen whenever "ALLIANCE:" appears in any case, but this
                // pattern is case-sensitive and accepts only ATTACKED, so a mismatch leaves the
                // defaults.
                if (html.IndexOf("ALLIANCE:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var pvpMatch = Regex.Match(html, @"ALLIANCE:\s*(.*?)\((\d+,\d+)\).*?ATTACKED\s+(.*?)\((\d+,\d+)\)");
                    if (pvpMatch.Success)
                    {
                        // Group 2, stored in myCoordinates, is the source tile of the action and
                        // group 4 is the target tile.
                        attCity = pvpMatch.Groups[1].Value.Trim(); myCoordinates = pvpMatch.Groups[2].Value.Trim();
                        defCity = pvpMatch.Groups[3].Value.Trim(); defTargetCoord = pvpMatch.Groups[4].Value.Trim();
                    }
                }
                else
                {
                    var srcDestMatch = Regex.Match(html, @"from\s+(.*?)\((\d+,\d+)\)\s+to\s+(.*?)\((\d+,\d+)\)");
                    if (srcDestMatch.Success)
                    {
                        attCity = srcDestMatch.Groups[1].Value.Trim(); myCoordinates = srcDestMatch.Groups[2].Value.Trim();
                        defCity = srcDestMatch.Groups[3].Value.Trim(); defTargetCoord = srcDestMatch.Groups[4].Value.Trim();
                    }
                }

                // --- THE SWARM LOGIC ---
                if (isBattle && !defCity.Equals("Barbarian's city", StringComparison.OrdinalIgnoreCase))
                {
                    // For battles not against a barbarian's city, the tile that needs intel
                    // depends on the type: Defense checks the source, the attacker, and Attack
                    // checks the target. Other battle type names check nothing.
                    string unscannedCoord = "";

                    if (type == "Defense" && !string.IsNullOrEmpty(myCoordinates))
                    {
                        if (_dbManager.GetMapIntelByCoords(server, myCoordinates).Item1 == null)
                            unscannedCoord = myCoordinates;
                    }
                    else if (type == "Attack" && !string.IsNullOrEmpty(defTargetCoord))
                    {
                        if (_dbManager.GetMapIntelByCoords(server, defTargetCoord).Item1 == null)
                            unscannedCoord = defTargetCoord;
                    }

                    if (!string.IsNullOrEmpty(unscannedCoord))
                    {
                        // The same 36-attempt wait as for incoming scouts, but it happens before
                        // the download, so no XML is fetched while waiting.
                        string retryKeyCR = $"{server}_{html.GetHashCode()}_CR";
                        int attemptsCR = _intelRetries.GetOrAdd(retryKeyCR, 0);

                        if (attemptsCR < 36)
                        {
                            if (attemptsCR == 0)
                            {
                                string throttleKey = $"SCAN_{server}_{unscannedCoord}";
                                if (!_scoutThrottleCache.TryGetValue(throttleKey, out DateTime lastScan) || (DateTime.UtcNow - lastScan).TotalSeconds > 60)
                                {
                                    _scoutThrottleCache[throttleKey] = DateTime.UtcNow;
                                    _dbManager.QueueCommand(server, "ANY", "SCAN_TILE", unscannedCoord);
                                    _logAction(LogLevel.Info, $"[Report Engine] Missing intel for Combat Target at {unscannedCoord}. Dispatched SCAN_TILE and delaying XML download...", "ReportEngine", null);
                                }
                            }

                            _intelRetries[retryKeyCR] = attemptsCR + 1;
                            return false;
                        }
                        else
                        {
                            _logAction(LogLevel.Warning, $"[Report Engine] Swarm failed to scan {unscannedCoord} in time. Processing Battle Report with Unknown combatant.", "ReportEngine", null);
                            _intelRetries.TryRemove(retryKeyCR, out _);
                        }
                    }
                    else
                    {
                        // The count is cleared when no tile is missing intel.
                        _intelRetries.TryRemove($"{server}_{html.GetHashCode()}_CR", out _);
                    }
                }

                if (isBattle)
                {
                    _logAction(LogLevel.Debug, $"[TRACER 1] Combat HTML arrived. AttCity: {attCity}, DefCity: {defCity}, Type: {type}", "ReportEngine", null);
                }

                // An empty defending city name is treated like these names.
                var npcCities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Barbarian's city", "NPC", "Forest", "Desert", "Hill", "Swamp", "Grassland", "Lake", "Flat" };
                if (string.IsNullOrWhiteSpace(defCity) || npcCities.Contains(defCity))
                {
                    bool allowDrop = true;
                    // For terrain names, anything other than the barbarian's city or NPC, a lord
                    // recorded at the target tile means the tile is occupied, so the report is
                    // kept.
                    if (!defCity.Equals("Barbarian's city", StringComparison.OrdinalIgnoreCase) && !defCity.Equals("NPC", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(_dbManager.GetMapIntelByCoords(server, defTargetCoord).Item1))
                            allowDrop = false;
                    }

                    if (allowDrop)
                    {
                        // Even when dropping is allowed, only Scout reports or barbarian targets
                        // are dropped: a Scout of an unoccupied "Lake" is dropped, while an Attack
                        // on an unoccupied "Forest" goes on to download.
                        if (type == "Scout" || defCity.Equals("Barbarian's city", StringComparison.OrdinalIgnoreCase))
                        {
                            _logAction(LogLevel.Debug, $"[Report Engine] Dropped useless {type} report to {defCity} @ {defTargetCoord}", "ReportEngine", null);
                            return true;
                        }
                    }
                }

                // The target "12,34" gives 34 * 800 + 12 = 27212; the value stays 0 when the
                // coordinate is missing or not two integers, and it is passed only to the scout
                // record.
                int eventTimePoints = 0;
                string[] coordParts = defTargetCoord.Split(',');
                if (coordParts.Length == 2 && int.TryParse(coordParts[0], out int tx) && int.TryParse(coordParts[1], out int ty))
                {
                    eventTimePoints = (ty * 800) + tx;
                }

                // ASYNC DOWNLOAD
                string xmlText = await FetchXmlWithRotatingProxyAsync(fullUrl);

                // Network errors from the download go to the retry handling; malformed XML throws
                // XmlException, which is logged and drops the report.
                var xDoc = XDocument.Parse(xmlText);

                if (type == "Scout")
                {
                    // Both elements are searched anywhere in the document by local name ignoring
                    // case, so namespaces and capitalization do not matter.
                    var scoutReport = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("scoutReport", StringComparison.OrdinalIgnoreCase));
                    var scoutInfo = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("scoutInfo", StringComparison.OrdinalIgnoreCase));

                    // A missing scoutInfo element, or isSuccess equal to "false" in any case,
                    // records a failed scout for the target tile and finishes the report.
                    if (scoutInfo == null || scoutReport?.Attribute("isSuccess")?.Value.Equals("false", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        _dbManager.SaveFailedScout(server, defTargetCoord, defCity, "Scouts Annihilated / Beacon Level Too High");
                        return true;
                    }

                    // TryParse leaves 0 for any missing or non-numeric attribute; gold, support
                    // and population are attributes, while food, wood, stone and iron are children
                    // of the resource element.
                    long gold = 0, support = 0, population = 0;
                    long.TryParse(scoutInfo.Attribute("gold")?.Value, out gold);
                    long.TryParse(scoutInfo.Attribute("support")?.Value, out support);
                    long.TryParse(scoutInfo.Attribute("population")?.Value, out population);

                    long food = 0, wood = 0, stone = 0, iron = 0;
                    var resNode = scoutInfo.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("resource", StringComparison.OrdinalIgnoreCase));
                    if (resNode != null)
                    {
                        long.TryParse(resNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("food", StringComparison.OrdinalIgnoreCase))?.Value, out food);
                        long.TryParse(resNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("wood", StringComparison.OrdinalIgnoreCase))?.Value, out wood);
                        long.TryParse(resNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("stone", StringComparison.OrdinalIgnoreCase))?.Value, out stone);
                        long.TryParse(resNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("iron", StringComparison.OrdinalIgnoreCase))?.Value, out iron);
                    }

                    // Each of these may be null when the container element is absent; the helpers
                    // return "{}" for null.
                    var troopsEl = scoutInfo.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("troops", StringComparison.OrdinalIgnoreCase))?.Elements();
                    var defsEl = scoutInfo.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("fortifications", StringComparison.OrdinalIgnoreCase))?.Elements();
                    var buildsEl = scoutInfo.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("buildings", StringComparison.OrdinalIgnoreCase))?.Elements();
                    var techsEl = scoutInfo.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("techs", StringComparison.OrdinalIgnoreCase))?.Elements();

                    string troopsJson = ParseEvonyElementsToJson(troopsEl, "Troop");
                    string defsJson = ParseEvonyElementsToJson(defsEl, "Defense");
                    string buildingsJson = ParseEvonyBuildings(buildsEl);
                    string techsJson = ParseEvonyTechs(techsEl);
                    // Hero data is read both from the scoutInfo element and from the scoutReport
                    // element, using the same attribute rules.
                    string heroJson = ParseEvonyHero(scoutInfo);
                    string scoutHeroJson = ParseEvonyHero(scoutReport);

                    // The third intel wait comes after the download. A false return keeps the row,
                    // so the next pass repeats the dedupe check, the download and the parse until
                    // intel appears or 36 attempts pass.
                    if (_dbManager.GetMapIntelByCoords(server, defTargetCoord).Item1 == null)
                    {
                        string retryKeyXML = $"{server}_{html.GetHashCode()}_SXML";
                        int attemptsXML = _intelRetries.GetOrAdd(retryKeyXML, 0);

                        if (attemptsXML < 36)
                        {
                            if (attemptsXML == 0)
                            {
                                string throttleKey = $"SCAN_{server}_{defTargetCoord}";
                                if (!_scoutThrottleCache.TryGetValue(throttleKey, out DateTime lastScan) || (DateTime.UtcNow - lastScan).TotalSeconds > 60)
                                {
                                    _scoutThrottleCache[throttleKey] = DateTime.UtcNow;
                                    _dbManager.QueueCommand(server, "ANY", "SCAN_TILE", defTargetCoord);
                                    _logAction(LogLevel.Info, $"[Report Engine] Missing intel for {defTargetCoord}. Dispatched SCAN_TILE and delaying report {reportId}...", "ReportEngine", null);
                                }
                            }
                            _intelRetries[retryKeyXML] = attemptsXML + 1;
                            return false;
                        }
                        else
                        {
                            _logAction(LogLevel.Warning, $"[Report Engine] Swarm failed to scan {defTargetCoord} in time. Processing {reportId} with Unknown target.", "ReportEngine", null);
                            _intelRetries.TryRemove(retryKeyXML, out _);
                        }
                    }
                    else
                    {
                        _intelRetries.TryRemove($"{server}_{html.GetHashCode()}_SXML", out _);
                    }

                    // The literal "Unknown" fills one slot; the polling lord, the source city and
                    // coordinate, and the bot alliance travel with the parsed values.
                    _dbManager.SaveParsedScoutReport(server, reportId, eventTimePoints,
                        defTargetCoord, defCity, "Unknown",
                        gold, food, wood, stone, iron, defsJson, troopsJson,
                        pollingLord, attCity, myCoordinates, defCity, support, population,
                        buildingsJson, techsJson, heroJson, scoutHeroJson, botAlliance);

                    // A successful scout clears any failed scout previously recorded for the same
                    // coordinate.
                    _dbManager.DeleteFailedScout(server, defTargetCoord);
                    _logAction(LogLevel.Debug, $"[Report Engine] [{server.ToUpper()}] Parsed Scout Report {reportId} for {pollingLord} {defCity} @ {defTargetCoord}", "ReportEngine", null);
                }
                else if (isBattle)
                {
                    _logAction(LogLevel.Debug, $"[TRACER 3] Downloading Battle XML: {fullUrl}", "ReportEngine", null);

                    // The first matching element in document order is taken, whether matched by
                    // name or only by carrying an isAttackWin or isAttackSuccess attribute.
                    var combatNode = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("combatReport", StringComparison.OrdinalIgnoreCase) ||
                                                                            e.Name.LocalName.Equals("battleReport", StringComparison.OrdinalIgnoreCase) ||
                                                                            e.Attribute("isAttackWin") != null || e.Attribute("isAttackSuccess") != null);

                    if (combatNode == null)
                    {
                        // Only the first 250 characters of the XML are logged, and the report is
                        // dropped.
                        string preview = xmlText.Length > 250 ? xmlText.Substring(0, 250) : xmlText;
                        _logAction(LogLevel.Warning, $"[TRACER 4] XML Missing Combat Data! Dropping {reportId}. XML Preview: {preview}", "ReportEngine", null);
                        return true;
                    }

                    _logAction(LogLevel.Debug, $"[TRACER 5] XML Combat Node Found! Extracting details...", "ReportEngine", null);

                    // isAttackWin wins over isAttackSuccess; with neither attribute, the attacker
                    // is treated as having lost.
                    bool isWin = false;
                    if (combatNode.Attribute("isAttackWin") != null) isWin = combatNode.Attribute("isAttackWin")?.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;
                    else if (combatNode.Attribute("isAttackSuccess") != null) isWin = combatNode.Attribute("isAttackSuccess")?.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

                    // The bot wins by attacking successfully or by holding when it did not attack:
                    // Attack with isWin true gives 1, Defense with isWin false gives 1, Defense
                    // with isWin true gives 0.
                    bool botWon = (type == "Attack" && isWin) || (type != "Attack" && !isWin);
                    int resultCode = botWon ? 1 : 0;

                    var attTroopNode = combatNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("attacker", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Equals("attackTroop", StringComparison.OrdinalIgnoreCase));
                    var defTroopNode = combatNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("defender", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Equals("defendTroop", StringComparison.OrdinalIgnoreCase));

                    // The lord name comes from userName, then king, then "Unknown".
                    string attLord = attTroopNode?.Attribute("userName")?.Value ?? attTroopNode?.Attribute("king")?.Value ?? "Unknown";
                    string defLord = defTroopNode?.Attribute("userName")?.Value ?? defTroopNode?.Attribute("king")?.Value ?? "Unknown";

                    // When both lords are known accounts on this server, a Defense report is
                    // dropped as internal testing; an Attack between two of them is still saved.
                    if (_dbManager.GetAccountByLordName(server, attLord) != null && _dbManager.GetAccountByLordName(server, defLord) != null && type == "Defense")
                    {
                        _logAction(LogLevel.Debug, $"[Report Engine] Dropped Friendly Fire test attack from {attLord} against {defLord}.", "ReportEngine", null);
                        return true;
                    }

                    // The attacker's fortification parts are discarded; the defender keeps troops,
                    // losses, fortifications and fortification losses.
                    var (aTroops, aLosses, _, _) = ParseCombatUnits(attTroopNode);
                    var (dTroops, dLosses, dForts, dFortLosses) = ParseCombatUnits(defTroopNode);

                    // Attribute values are kept as strings, with defaults when absent.
                    string roundStr = combatNode.Attribute("round")?.Value ?? "1";
                    string honor = combatNode.Attribute("honor")?.Value ?? "0";
                    string injured = combatNode.Attribute("injuredPer")?.Value ?? "0";
                    string heroExp = combatNode.Attribute("heroExp")?.Value ?? "0";
                    bool isSeize = combatNode.Attribute("isSeize")?.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

                    string winnerItems = combatNode.Attribute("attackWinnerItems")?.Value ?? "";
                    string defWinnerItems = combatNode.Attribute("defendWinnerItems")?.Value ?? "";
                    // The attacker's winner items are used when present, otherwise the defender's.
                    string combinedJunk = !string.IsNullOrEmpty(winnerItems) ? winnerItems : defWinnerItems;
                    // The metadata JSON nests attacker and defender unit maps and the battle
                    // attributes; it is stored as one string.
                    string metaJsonStr = JsonSerializer.Serialize(new
                    {
                        Attacker = new { Troops = aTroops, Losses = aLosses },
                        Defender = new { Troops = dTroops, Losses = dLosses, Fortifications = dForts, FortificationLosses = dFortLosses },
                        Battle = new { Round = roundStr, Honor = honor, Injured = injured, HeroExp = heroExp, IsSeize = isSeize, Items = combinedJunk }
                    });

                    string attackHero = ParseEvonyHero(attTroopNode);
                    string defenseHero = ParseEvonyHero(defTroopNode);

                    // Loot is read from child elements mapped as resources, else from a
                    // resourceStr attribute in "id:count" form, else stays "{}".
                    var lootNode = combatNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("loot", StringComparison.OrdinalIgnoreCase));
                    string lootJson = "{}";
                    if (lootNode != null)
                    {
                        if (lootNode.HasElements) lootJson = ParseEvonyElementsToJson(lootNode.Elements(), "Resource");
                        else if (lootNode.Attribute("resourceStr") != null)
                        {
                            lootJson = JsonSerializer.Serialize(ParseEvonyDict(lootNode.Attribute("resourceStr")!.Value, "Resource"));
                        }
                    }

                    _logAction(LogLevel.Debug, $"[TRACER 6] Variables built. Saving to DB...", "ReportEngine", null);

                    // True when any account is registered on this server; only then are alliances
                    // and missing lords taken from map intel.
                    var activeAccounts = _dbManager.GetAllAccounts().Any(a => a.Server.Equals(server, StringComparison.OrdinalIgnoreCase));

                    // Without accounts, the bot's alliance fills the bot's side and the other side
                    // stays "Unknown".
                    string finalAttackerAlliance = type == "Attack" ? botAlliance : "Unknown";
                    string finalDefenderAlliance = type != "Attack" ? botAlliance : "Unknown";

                    if (activeAccounts)
                    {
                        // defIntel is looked up at the source tile and supplies the attacker's
                        // alliance when the type is not Attack; atkIntel is looked up at the
                        // target tile and supplies the defender's alliance for Attack.
                        var defIntel = _dbManager.GetMapIntelByCoords(server, myCoordinates);
                        var atkIntel = _dbManager.GetMapIntelByCoords(server, defTargetCoord);

                        finalAttackerAlliance = type == "Attack" ? botAlliance : defIntel.Item2 ?? "Unknown";
                        finalDefenderAlliance = type == "Attack" ? atkIntel.Item2 ?? "Unknown" : botAlliance;

                        // Lords from the XML are kept; only an "Unknown" lord is replaced by the
                        // intel lord, whatever the type.
                        if (attLord == "Unknown" && !string.IsNullOrWhiteSpace(defIntel.Item1)) attLord = defIntel.Item1;
                        if (defLord == "Unknown" && !string.IsNullOrWhiteSpace(atkIntel.Item1)) defLord = atkIntel.Item1;
                    }

                    // Every battle type is saved before any alert logic.
                    _dbManager.SaveParsedBattleReport(server, reportId, attLord, defLord, defTargetCoord,
                        resultCode, lootJson, metaJsonStr, attCity, myCoordinates, defCity, type, attackHero, defenseHero, finalAttackerAlliance, finalDefenderAlliance);

                    _logAction(LogLevel.Debug, $"[Report Engine] [{server.ToUpper()}] Parsed Battle Report {reportId} for {defLord} {defCity} @ {defTargetCoord}", "ReportEngine", null);

                    // Only Defense reports go on to alerts and wake-ups.
                    if (type == "Defense")
                    {
                        // The same path pieces as for whale alerts: drop the prefix letter, then
                        // take two two-character folders.
                        string rawId = reportId.Length > 1 ? reportId.Substring(1) : reportId;
                        string l1 = rawId.Length >= 2 ? rawId.Substring(0, 2) : "00";
                        string l2 = rawId.Length >= 4 ? rawId.Substring(2, 2) : "00";

                        var reportParts = fullUrl.Split('/');
                        // The first path segment of exactly eight digits becomes the date used in
                        // the replay and local links; the fixed fallback applies when none is
                        // found.
                        string eventDate = "20260101";
                        for (int i = 0; i < reportParts.Length; i++)
                        {
                            if (reportParts[i].Length == 8 && int.TryParse(reportParts[i], out _))
                            {
                                eventDate = reportParts[i];
                                break;
                            }
                        }

                        string commonBaseUrl = $"http://battle{server}.evony.com";
                        string urlReplay = $"{commonBaseUrl}/default.html?logfile/{eventDate}/{l1}/{l2}/{rawId}.xml";
                        string urlDxCalc = $"http://dxcalc.com/age1?load_xml=Load%20Report&xml_url={fullUrl}";
                        string urlLocal = $"http://intel-host.example:8025/reports/{server}/{eventDate}/{reportId}";

                        // Bracketed alliance text appears only for a known alliance; otherwise it
                        // is empty, unlike the incoming-scout alert which shows "[Unknown]".
                        string attAlliNameStr = finalAttackerAlliance != "Unknown" && !string.IsNullOrWhiteSpace(finalAttackerAlliance) ? $"[{finalAttackerAlliance}]" : "";
                        string defAlliNameStr = finalDefenderAlliance != "Unknown" && !string.IsNullOrWhiteSpace(finalDefenderAlliance) ? $"[{finalDefenderAlliance}]" : "";

                        _dbManager.SaveParsedBattleReport(server, reportId, attLord, defLord, defTargetCoord,
                            resultCode, lootJson, metaJsonStr, attCity, myCoordinates, defCity, type, attackHero, defenseHero, finalAttackerAlliance, finalDefenderAlliance);

                        // --- DIPLOMACY CHECK (BATTLES) ---
                        if (finalAttackerAlliance != "Unknown")
                        {
                            // The record is already saved; Neutral or Friendly only suppresses the
                            // alert and also skips the wake-up below.
                            var diplomacy = _dbManager.GetDiplomacy(server).FirstOrDefault(d => d.Alliance.Equals(finalAttackerAlliance, StringComparison.OrdinalIgnoreCase));
                            if (diplomacy?.Relation != null && (diplomacy.Relation.Equals("Neutral", StringComparison.OrdinalIgnoreCase) || diplomacy.Relation.Equals("Friendly", StringComparison.OrdinalIgnoreCase)))
                            {
                                _logAction(LogLevel.Debug, $"[Report Engine] Battle defense from {attLord} logged, but Telegram alert suppressed (Diplomacy: {diplomacy.Relation}).", "ReportEngine", null);
                                return true;
                            }
                        }

                        // --- UNDERDOG SUPPRESSION ---
                        long totalAttackerTroops = aTroops.Values.Sum();
                        // The total covers every attacker troop type; scouts are looked up under
                        // "Scouts", the name GetTroopName gives typeId 4.
                        long scouts = aTroops.ContainsKey("Scouts") ? aTroops["Scouts"] : 0;

                        // IF the attacker cannot win AND it is a pure scout attack, suppress it.
                        if ((string.IsNullOrWhiteSpace(finalAttackerAlliance) || finalAttackerAlliance.Equals("Unknown", StringComparison.OrdinalIgnoreCase) || finalAttackerAlliance.Equals("-UNALLIED-", StringComparison.OrdinalIgnoreCase))
                            && !isWin
                            && totalAttackerTroops > 0
                            && totalAttackerTroops == scouts
                            && scouts <= 21000)
                        {
                            // Reached when the attacker has no known alliance (blank, Unknown or
                            // -UNALLIED-), lost, and sent only scouts, 21000 at most: 5000 scouts
                            // alone are suppressed, while 5000 scouts plus 10 archers, or 25000
                            // scouts, still raise the alert. The record is already saved.
                            _logAction(LogLevel.Debug, $"[Report Engine] Battle defense from {attLord} logged, but communications alert suppressed (Unsuccessful Scout Attack: {scouts} scouts).", "ReportEngine", null);
                            return true;
                        }
                        // ----------------------------

                        var troopList = new List<string>();
                        // Zero counts are skipped and names are lowercased and made singular:
                        // Scouts 5000, Ballistas 2 and Cavalry 300 give "5000 scout, 2 ballista,
                        // 300 cavalry", in the dictionary's enumeration order.
                        foreach (var kvp in aTroops)
                        {
                            if (kvp.Value > 0)
                            {
                                string tName = kvp.Key.ToLower();
                                if (tName.EndsWith("s") && tName != "ballistas") tName = tName.Substring(0, tName.Length - 1);
                                if (tName == "ballistas") tName = "ballista";
                                troopList.Add($"{kvp.Value} {tName}");
                            }
                        }
                        string troopString = troopList.Count > 0 ? string.Join(", ", troopList) : "unknown troops";
                        // The wording is from the attacker's side, so "Attackers LOST" means the
                        // defense held.
                        string result = isWin ? "Attackers WON" : "Attackers LOST";
                        string logMessage = $"🛡️ DEFENSE REPORT - {result}: {troopString}";

                        var sb = new StringBuilder();
                        // Every inserted text is HTML-encoded for the tagged message, and zones
                        // come from GetBattleCoordZone.
                        sb.AppendLine($"{WebUtility.HtmlEncode(attLord)} {WebUtility.HtmlEncode(attAlliNameStr)} {WebUtility.HtmlEncode(attCity)}({WebUtility.HtmlEncode(myCoordinates)}) [{GetBattleCoordZone(myCoordinates)}] ATTACKED \n{WebUtility.HtmlEncode(defLord)} {WebUtility.HtmlEncode(defAlliNameStr)} {WebUtility.HtmlEncode(defCity)}({WebUtility.HtmlEncode(defTargetCoord)}) [{GetBattleCoordZone(defTargetCoord)}]\n");
                        sb.AppendLine($"<a href=\"{urlReplay}\">[evony]</a> <a href=\"{fullUrl}\">[xml]</a> <a href=\"{urlDxCalc}\">[dxCalc]</a> <a href=\"{urlLocal}\">[local]</a>");

                        // Not awaited, so the report finishes without waiting for delivery; the
                        // plain summary goes as the fourth argument.
                        _ = _notificationService.SendNotificationAsync(server, "Defense", sb.ToString().TrimEnd(), logMessage, botAlliance);

                        // A defending account that is not set to keep alive and is not running
                        // gets a START request so it can respond.
                        var defAccount = _dbManager.GetAccountByLordName(server, defLord);
                        if (defAccount != null && !defAccount.KeepAlive)
                        {
                            // A null status counts as "Stopped"; any status not beginning with
                            // Running or Starting, ignoring case, counts as stopped, so "Idle"
                            // triggers and "Running (x)" does not.
                            string currentStatus = defAccount.Status?.Trim() ?? "Stopped";
                            bool isStopped = !(currentStatus.StartsWith("Running", StringComparison.OrdinalIgnoreCase) ||
                                               currentStatus.StartsWith("Starting", StringComparison.OrdinalIgnoreCase));

                            if (isStopped)
                            {
                                // One wake-up per account every 2 minutes; inside that window the
                                // empty branch skips the request.
                                string throttleKey = $"WAKE_{server}_{defAccount.Email}";
                                if (_scoutThrottleCache.TryGetValue(throttleKey, out DateTime lastWake) && (DateTime.UtcNow - lastWake).TotalMinutes < 2)
                                {
                                    // Cooldown active
                                }
                                else
                                {
                                    _scoutThrottleCache[throttleKey] = DateTime.UtcNow;
                                    var wakePayload = new { Source = "START", Server = server, Email = defAccount.Email, DefenderName = defLord, Reason = "UNDER_ATTACK" };
                                    // The request is only queued with status Pending and a JSON
                                    // payload; acting on it happens wherever START requests are
                                    // handled.
                                    _dbManager.AddPokeRequest(new PokeRequest { RequestType = "START", RequestPayload = JsonSerializer.Serialize(wakePayload), Status = "Pending" });
                                    _logAction(LogLevel.Info, $"[Report Engine] Emergency XML Wake-Up triggered for {defLord}.", "ReportEngine", null);
                                }
                            }
                        }
                    }
                }

                // Success clears this report's network retry count and resets the consecutive drop
                // count, so the breaker needs failures with no success in between.
                _networkRetries.TryRemove($"{server}_{reportId}", out _);
                if (_consecutiveDroppedReports > 0) _consecutiveDroppedReports = 0;
                return true;
            }
            catch (Exception ex)
            {
                // TaskCanceledException also covers the HttpClient's 30-second timeout; these
                // three types count against this report's retry key.
                if (ex is TaskCanceledException || ex is HttpRequestException || ex is System.TimeoutException)
                {
                    string retryKey = $"{server}_{reportId}";
                    int attempts = _networkRetries.GetOrAdd(retryKey, 0);
                    // The count goes up before the check: the first and second failures log a
                    // warning and return false, and the third drops the report.
                    _networkRetries[retryKey] = ++attempts;

                    if (attempts >= 3)
                    {
                        _networkRetries.TryRemove(retryKey, out _);
                        _consecutiveDroppedReports++;
                        // Settings are loaded on each drop; when Load returns null the limits
                        // default to 10 failures and 60 minutes.
                        var settings = SettingsManager.Load();
                        int maxFailures = settings?.ReportEngineMaxFailures ?? 10;
                        int cooldownMin = settings?.ReportEngineCooldownMinutes ?? 60;

                        // With the defaults, the tenth consecutive drop pauses all processing for
                        // 60 minutes; the count is not reset here but when the cooldown expires.
                        if (_consecutiveDroppedReports >= maxFailures)
                        {
                            _globalCooldownUntil = DateTime.Now.AddMinutes(cooldownMin);
                            _logAction(LogLevel.Error, $"[Report Engine] CRITICAL: {_consecutiveDroppedReports} consecutive reports failed. Circuit breaker tripped! Pausing all requests for {cooldownMin} minutes.", "ReportEngine", null);
                        }
                        else
                        {
                            _logAction(LogLevel.Error, $"[Report Engine] Evony/Proxy timed out 3 times for ID:{reportId}. Dropping report. (Consecutive Failures: {_consecutiveDroppedReports}/{maxFailures})", "ReportEngine", null);
                        }
                        // The dropped report returns true so its row is deleted.
                        return true;
                    }
                    _logAction(LogLevel.Warning, $"[Report Engine] Evony server or proxy timed out fetching ID:{reportId} @ {defTargetCoord} (Attempt {attempts}/3). Retrying later...", "ReportEngine", null);
                    return false;
                }
                // Any other exception, such as malformed XML or a database error, is logged and
                // returns true, so the row is deleted without a retry and the breaker is not
                // touched.
                _logAction(LogLevel.Error, $"[Report Engine CRASH] ID:{reportId} Coords:{defTargetCoord} Error: {ex.Message}", "ReportEngine", null);
                return true;
            }
        }

        /// <summary>
        /// Maps elements with an integer typeId to name and count, the count coming from count,
        /// else remain, else 0. Elements without a numeric typeId are skipped and a repeated name
        /// keeps the last count. "Troop" and "Defense" pick their tables and any other type picks
        /// resources: typeId 7 with count 1500 as Troop gives Archers 1500.
        /// </summary>
        private Dictionary<string, long> ParseEvonyElements(IEnumerable<XElement>? elements, string type)
        {
            var dict = new Dictionary<string, long>();
            if (elements == null) return dict;
            foreach (var e in elements)
            {
                if (!int.TryParse(e.Attribute("typeId")?.Value, out int typeId)) continue;
                long count = 0;
                if (e.Attribute("count") != null) long.TryParse(e.Attribute("count")?.Value, out count);
                else if (e.Attribute("remain") != null) long.TryParse(e.Attribute("remain")?.Value, out count);

                string name = type == "Troop" ? GetTroopName(typeId) : type == "Defense" ? GetDefenseName(typeId) : GetResourceName(typeId);
                dict[name] = count;
            }
            return dict;
        }

        /// <summary>
        /// Null elements give "{}" without parsing; an empty dictionary also serializes to "{}".
        /// </summary>
        private string ParseEvonyElementsToJson(IEnumerable<XElement>? elements, string type) { if (elements == null) return "{}"; return JsonSerializer.Serialize(ParseEvonyElements(elements, type)); }

        /// <summary>
        /// Reads a side's units in either of two layouts and returns troops, troop losses,
        /// fortifications and fortification losses. A null node gives four empty maps. The
        /// container layout keeps zero counts, while the flat layout keeps only positive counts and
        /// losses.
        /// </summary>
        private (Dictionary<string, long> aTroops, Dictionary<string, long> aLoss, Dictionary<string, long> dTroops, Dictionary<string, long> dLoss) ParseCombatUnits(XElement? node)
        {
            var aTroops = new Dictionary<string, long>();
            var aLoss = new Dictionary<string, long>();
            var dTroops = new Dictionary<string, long>();
            var dLoss = new Dictionary<string, long>();

            if (node == null) return (aTroops, aLoss, dTroops, dLoss);

            // 1. NEW FORMAT CHECK: Are the containers actually named <troops>, <casualty>, etc?
            var tNode = node.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("troops", StringComparison.OrdinalIgnoreCase));
            var cNode = node.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("casualty", StringComparison.OrdinalIgnoreCase));
            var fNode = node.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("fortifications", StringComparison.OrdinalIgnoreCase));
            var fcNode = node.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("fortificationCasualty", StringComparison.OrdinalIgnoreCase));

            // The container layout is chosen when troops, casualty or fortifications exists; a
            // fortificationCasualty element alone does not select it.
            if (tNode != null || cNode != null || fNode != null)
            {
                aTroops = ParseEvonyElements(tNode?.Elements(), "Troop");
                aLoss = ParseEvonyElements(cNode?.Elements(), "Troop");
                dTroops = ParseEvonyElements(fNode?.Elements(), "Defense");
                dLoss = ParseEvonyElements(fcNode?.Elements(), "Defense");
            }
            else
            {
                // 2. LEGACY FORMAT CHECK: The old, flat unit arrays
                foreach (var unitNode in node.Elements().Where(e => e.Name.LocalName.Equals("troopUnit", StringComparison.OrdinalIgnoreCase) ||
                                                                    e.Name.LocalName.Equals("fortificationUnit", StringComparison.OrdinalIgnoreCase)))
                {
                    // Units without a numeric typeId are skipped; count and lose default to 0.
                    if (!int.TryParse(unitNode.Attribute("typeId")?.Value, out int typeId)) continue;

                    long count = 0; long loss = 0;
                    if (unitNode.Attribute("count") != null) long.TryParse(unitNode.Attribute("count")?.Value, out count);
                    if (unitNode.Attribute("lose") != null) long.TryParse(unitNode.Attribute("lose")?.Value, out loss);

                    string name = GetTroopName(typeId);

                    // Check if it's a defensive structure by name OR by the XML node type
                    if (name.StartsWith("Unknown Troop") || typeId >= 14 || unitNode.Name.LocalName.Equals("fortificationUnit", StringComparison.OrdinalIgnoreCase))
                    {
                        // A troopUnit goes to the fortification maps when its troop name is
                        // unknown or its typeId is 14 or more: typeId 9 stays Cavalry, typeId 16
                        // becomes Archer Towers, and typeId 1 becomes "Unknown Defense (1)". A
                        // fortificationUnit always goes there, so typeId 7 becomes "Unknown
                        // Defense (7)".
                        name = GetDefenseName(typeId);
                        if (count > 0) dTroops[name] = count;
                        if (loss > 0) dLoss[name] = loss;
                    }
                    else
                    {
                        if (count > 0) aTroops[name] = count;
                        if (loss > 0) aLoss[name] = loss;
                    }
                }
            }
            return (aTroops, aLoss, dTroops, dLoss);
        }

        /// <summary>
        /// Parses a comma list of "id:count" pairs: "1:500,5:20" as Resource gives Food 500 and
        /// Gold 20. Malformed pairs are skipped, blank input gives an empty map, and a repeated
        /// name keeps the last count.
        /// </summary>
        private Dictionary<string, long> ParseEvonyDict(string rawArray, string type)
        {
            var dict = new Dictionary<string, long>();
            if (string.IsNullOrWhiteSpace(rawArray)) return dict;
            string[] pairs = rawArray.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in pairs)
            {
                string[] kv = p.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[0], out int id) && long.TryParse(kv[1], out long count))
                {
                    string name = type == "Troop" ? GetTroopName(id) : type == "Defense" ? GetDefenseName(id) : GetResourceName(id);
                    dict[name] = count;
                }
            }
            return dict;
        }

        /// <summary>
        /// Building names come from the type attribute and levels are kept as the raw string, empty
        /// when missing: type 31 with levels "9" gives "Town Hall" "9". Elements without a numeric
        /// type are skipped.
        /// </summary>
        private string ParseEvonyBuildings(IEnumerable<XElement>? elements)
        {
            if (elements == null) return "{}";
            var dict = new Dictionary<string, string>();
            foreach (var e in elements)
            {
                if (!int.TryParse(e.Attribute("type")?.Value, out int typeId)) continue;
                dict[GetBuildingName(typeId)] = e.Attribute("levels")?.Value ?? "";
            }
            return JsonSerializer.Serialize(dict);
        }

        /// <summary>
        /// Both type and level must be integers, otherwise the element is skipped; a repeated tech
        /// keeps the last level.
        /// </summary>
        private string ParseEvonyTechs(IEnumerable<XElement>? elements)
        {
            if (elements == null) return "{}";
            var dict = new Dictionary<string, long>();
            foreach (var e in elements)
            {
                if (!int.TryParse(e.Attribute("type")?.Value, out int typeId)) continue;
                if (!long.TryParse(e.Attribute("level")?.Value, out long level)) continue;
                dict[GetTechName(typeId)] = level;
            }
            return JsonSerializer.Serialize(dict);
        }

        /// <summary>
        /// Attributes of the node itself are copied only when it has heroName or king. Then the
        /// attributes of the first child whose name contains "hero", such as "hero" or "heroInfo",
        /// are added and override keys of the same name. Keys ignore case, and a node with neither
        /// gives "{}".
        /// </summary>
        private string ParseEvonyHero(XElement? node)
        {
            if (node == null) return "{}";
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (node.Attribute("heroName") != null || node.Attribute("king") != null)
            {
                foreach (var attr in node.Attributes()) dict[attr.Name.LocalName] = attr.Value;
            }

            var heroElement = node.Elements().FirstOrDefault(e => e.Name.LocalName.IndexOf("hero", StringComparison.OrdinalIgnoreCase) >= 0);
            if (heroElement != null)
            {
                foreach (var attr in heroElement.Attributes()) dict[attr.Name.LocalName] = attr.Value;
            }

            return JsonSerializer.Serialize(dict);
        }

        private string GetDefenseName(int id)
        {
            // Ids 14 to 18 are fortifications; the "Unknown Defense" text appears for anything
            // else.
            return id switch
            {
                14 => "Traps",
                15 => "Abatis",
                16 => "Archer Towers",
                17 => "Rolling Logs",
                18 => "Trebuchets",
                _ => $"Unknown Defense ({id})"
            };
        }

        private string GetTroopName(int id)
        {
            // Ids 2 to 13 are troops; the "Unknown Troop" prefix for other ids is what
            // ParseCombatUnits checks to move a unit into the fortification maps.
            return id switch
            {
                2 => "Workers",
                3 => "Warriors",
                4 => "Scouts",
                5 => "Pikemen",
                6 => "Swordsmen",
                7 => "Archers",
                8 => "Transporters",
                9 => "Cavalry",
                10 => "Cataphracts",
                11 => "Ballistas",
                12 => "Battering Rams",
                13 => "Catapults",
                _ => $"Unknown Troop ({id})"
            };
        }

        private string GetResourceName(int id)
        {
            // Ids 1 to 5 are resources, used for loot and for any type name other than Troop or
            // Defense.
            return id switch
            {
                1 => "Food",
                2 => "Wood",
                3 => "Stone",
                4 => "Iron",
                5 => "Gold",
                _ => $"Unknown Resource ({id})"
            };
        }

        private string GetBuildingName(int id)
        {
            // Unmapped ids, including 8 to 19, are named "Building {id}" so they still serialize.
            return id switch
            {
                1 => "Cottage",
                2 => "Barracks",
                3 => "Warehouse",
                4 => "Sawmill",
                5 => "Quarry",
                6 => "Ironmine",
                7 => "Farm",
                20 => "Stable",
                21 => "Inn",
                22 => "Forge",
                23 => "Marketplace",
                24 => "Relief Station",
                25 => "Academy",
                26 => "Workshop",
                27 => "Feasting Hall",
                28 => "Embassy",
                29 => "Rally Spot",
                30 => "Beacon Tower",
                31 => "Town Hall",
                32 => "Walls",
                _ => $"Building {id}"
            };
        }

        private string GetTechName(int id)
        {
            // Unmapped ids, including 6, are named "Tech {id}".
            return id switch
            {
                1 => "Agriculture",
                2 => "Lumbering",
                3 => "Masonry",
                4 => "Mining",
                5 => "Metal Casting",
                7 => "Informatics",
                8 => "Military Science",
                9 => "Military Tradition",
                10 => "Iron Working",
                11 => "Logistics",
                12 => "Compass",
                13 => "Horseback Riding",
                14 => "Archery",
                15 => "Stockpile",
                16 => "Medicine",
                17 => "Construction",
                18 => "Engineering",
                19 => "Machinery",
                20 => "Privateering",
                _ => $"Tech {id}"
            };
        }

        public void Dispose()
        {
            // Stop runs first; then, under the lock, each pooled client is disposed with errors
            // ignored and the pool is emptied, so a later fetch would create new clients.
            Stop();
            lock (_proxyLock)
            {
                foreach (var client in _httpClientPool.Values)
                {
                    try { client.Dispose(); } catch { }
                }
                _httpClientPool.Clear();
            }
        }

        internal static string FormatNumber(long n)
        {
            // Thresholds are inclusive and shown with two decimals: 1000 gives "1.00k", 1,999,999
            // gives "2.00m", 2,500,000,000 gives "2.50b"; values under 1000, negatives included,
            // print as plain digits.
            if (n >= 1000000000L) return (n / 1000000000.0).ToString("0.00") + "b";
            if (n >= 1000000L) return (n / 1000000.0).ToString("0.00") + "m";
            if (n >= 1000L) return (n / 1000.0).ToString("0.00") + "k"; return n.ToString();
        }

        internal static string FormatUnitSummary(string json, Dictionary<string, string> map)
        {
            try
            {
                // Keeps entries with a positive count and a short code, joined by spaces:
                // {"Archers":1500,"Scouts":0} with the troop map gives "a: 1.50k". Empty input,
                // all entries filtered out, or JSON that does not parse as name-to-integer all
                // give "None".
                var dict = JsonSerializer.Deserialize<Dictionary<string, long>>(json);
                if (dict == null || dict.Count == 0) return "None";
                var parts = new List<string>();
                foreach (var kvp in dict)
                {
                    if (kvp.Value > 0 && map.ContainsKey(kvp.Key))
                    {
                        parts.Add(map[kvp.Key] + ": " + FormatNumber(kvp.Value));
                    }
                }
                return parts.Count > 0 ? string.Join(" ", parts) : "None";
            }
            catch { return "None"; }
        }

        internal static string GetCoordZone(string c)
        {
            try
            {
                // A missing comma throws IndexOutOfRangeException and a non-number throws
                // FormatException, both giving UNKNOWN. "450,130" gives 0 * 4 + 2 = 2; "800,0"
                // gives index 4; "0,800" gives 16, which is UNKNOWN.
                string[] p = c.Split(',');
                int z = (int)((long.Parse(p[1]) / 200 * 4) + (long.Parse(p[0]) / 200));
                string[] r = { "FRIESLAND", "SAXONY", "NORTH MARCH", "BOHEMIA", "LOWER LORRAINE", "FRANCONIA", "THURINGIA", "MORAVIA", "UPPER LORRAINE", "SWABIA", "BAVARIA", "CARINTHIA", "BURGUNDY", "LOMBARDY", "TUSCANY", "ROMAGNA" };
                return (z >= 0 && z < 16) ? r[z] : "UNKNOWN";
            }
            catch { return "UNKNOWN"; }
        }

        internal static string GetBattleCoordZone(string c)
        {
            try
            {
                // The same grid calculation and names as GetCoordZone; this copy is the one used
                // for the defense alert text.
                string[] p = c.Split(',');
                int z = (int)((long.Parse(p[1]) / 200 * 4) + (long.Parse(p[0]) / 200));
                string[] r = { "FRIESLAND", "SAXONY", "NORTH MARCH", "BOHEMIA", "LOWER LORRAINE", "FRANCONIA", "THURINGIA", "MORAVIA", "UPPER LORRAINE", "SWABIA", "BAVARIA", "CARINTHIA", "BURGUNDY", "LOMBARDY", "TUSCANY", "ROMAGNA" };
                return (z >= 0 && z < 16) ? r[z] : "UNKNOWN";
            }
            catch { return "UNKNOWN"; }
        }
    }
}
