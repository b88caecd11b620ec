/*
 * Receives POSTed JSON chat payloads for a server and channel, cleans them, drops repeats, and
 * forwards them to a webhook chosen from the server's and alliance's configuration. HandleAsync
 * parses the body and sends it down one of three paths: a batched "chats" array, a "system" alert,
 * or a single flat "message". Each path builds a key in the static _seenMessages map, so a repeat
 * within five minutes is dropped. Surviving text is converted to Markdown for Discord or Slack
 * URLs and posted in a fire-and-forget task, so the HTTP reply never waits on delivery. Batched
 * lines that begin with "where is NAME" also start a background map lookup, and its report is
 * queued as a script command for the server's boss account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    /// <summary>
    /// Route handler whose every outcome, errors included, is a (body, status code, content type)
    /// tuple with a JSON body.
    /// </summary>
    public class SendMessageHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly NotificationService _notificationService;
        /// <summary>
        /// Logging callback taking level, message, source tag and an optional exception. It is also
        /// called from Task.Run continuations, so calls can arrive off the request thread.
        /// </summary>
        private readonly Action<LogLevel, string, string, Exception> _logAction;

        // In-Memory Deduplication Buffer (Hash String -> Timestamp)
        private static readonly ConcurrentDictionary<string, DateTime> _seenMessages = new ConcurrentDictionary<string, DateTime>();

        public SendMessageHandler(DatabaseManager db, Action<LogLevel, string, string, Exception> logAction)
        {
            _db = db;
            // The notification service is created here from the same database manager, so each
            // handler instance has its own dispatcher.
            _notificationService = new NotificationService(_db);
            _logAction = logAction;
        }

        /// <summary>
        /// Validates the method and body, prunes the dedupe buffer, reads server, email and
        /// channel, then delegates to the first matching path. Parse failures map to 400 and any
        /// other exception maps to 500.
        /// </summary>
        public async Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            // The method is checked before the body, so a GET with an empty body gets 405 rather
            // than 400.
            if (context.Request.HttpMethod != "POST")
                return ("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8");

            if (string.IsNullOrWhiteSpace(requestBody))
                return ("{\"error\":\"Payload is empty.\"}", 400, "application/json; charset=utf-8");

            try
            {
                // Pruning runs on every request, even one that later fails to parse. Without it
                // the static dictionary would only ever grow.
                CleanupMemoryBuffer();
                using var doc = JsonDocument.Parse(requestBody);
                var root = doc.RootElement;
                // Lowercasing makes channel matching and dedupe keys case-insensitive, and missing
                // or null values become "". A non-string JSON value makes GetString throw
                // InvalidOperationException, which lands in the general catch and returns 500.
                string server = root.TryGetProperty("server", out var sEl) ? (sEl.GetString()?.ToLower() ?? "") : "";
                string email = root.TryGetProperty("email", out var eEl) ? (eEl.GetString()?.ToLower() ?? "") : "";
                string channel = root.TryGetProperty("channel", out var cEl) ? (cEl.GetString()?.ToLower() ?? "") : "";

                // Email may be empty. Only server and channel are required.
                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(channel))
                    return ("{\"error\":\"Missing required fields: server or channel.\"}", 400, "application/json; charset=utf-8");

                // 1. Resolve Botfather Account & Alliance
                var botAccount = _db.GetAccount(server, email);

                // 2. Handle Batched Chat Array
                if (root.TryGetProperty("chats", out JsonElement chatsArray) && chatsArray.ValueKind == JsonValueKind.Array)
                {
                    // A "chats" array wins over both the system channel and a flat "message", even
                    // when channel is "system".
                    return await ProcessChatBatch(chatsArray, server, channel, botAccount);
                }

                // 3. Handle System Alerts
                if (channel == "system")
                {
                    return await ProcessSystemAlert(root, server, channel, botAccount);
                }

                // 4. Fallback: Handle Flat Messages (Non-batched)
                if (root.TryGetProperty("message", out JsonElement msgEl))
                {
                    string rawMsg = msgEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(rawMsg))
                    {
                        // Text from the one excluded sender address is forwarded as is. Anyone
                        // else has battle-report URLs expanded into link sets before hashing.
                        if (email != "botfather@botfather.local")
                        {
                            rawMsg = EnhanceEvonyLinks(server, rawMsg);
                        }

                        // The key for server "s1", channel "world" and text "hi" is the hash of
                        // "s1_world_flat_hi". The "_flat_" marker keeps these keys apart from
                        // batch keys. TryAdd is atomic, so two concurrent identical requests
                        // forward only once.
                        string hash = ComputeHash(server + "_" + channel + "_flat_" + rawMsg);
                        if (_seenMessages.TryAdd(hash, DateTime.UtcNow))
                        {
                            var serverConfig = _db.GetServerConfig(server);
                            // The alliance is matched through the bot account's alliance name.
                            // When the account is null, Equals(null, ...) is false and no alliance
                            // config is found.
                            var allianceConfig = _db.GetAllianceConfigs(server).FirstOrDefault(a => a.AllianceName.Equals(botAccount?.Alliance, StringComparison.OrdinalIgnoreCase));
                            string targetWebhookUrl = "";

                            switch (channel.ToLower())
                            {
                                case "world": targetWebhookUrl = serverConfig?.WorldChatWebhook ?? ""; break;
                                case "system": targetWebhookUrl = serverConfig?.WorldChatWebhook ?? ""; break;
                                case "alliance": targetWebhookUrl = allianceConfig?.AllianceChatWebhook ?? ""; break;
                                case "scoutreports": targetWebhookUrl = serverConfig?.ScoutReportWebhook ?? ""; break;
                                case "defense":
                                    string d1 = allianceConfig?.DefenseReportWebhook;
                                    string d2 = serverConfig?.DefenseReportWebhook;
                                    // The alliance defense webhook is used when it is non-blank,
                                    // otherwise the server's, otherwise "".
                                    targetWebhookUrl = !string.IsNullOrWhiteSpace(d1) ? d1 : d2 ?? "";
                                    break;
                            }

                            // With no webhook the message is still marked as seen and the caller
                            // still gets success, so nothing is forwarded for it for five minutes.
                            if (!string.IsNullOrWhiteSpace(targetWebhookUrl))
                            {
                                string formattedPayload = AdaptMessageForPlatform(targetWebhookUrl, rawMsg);
                                // Fire-and-forget: the response does not wait for delivery, and a
                                // dispatch exception is only logged.
                                _ = Task.Run(async () => {
                                    try { await _notificationService.DispatchToWebhookAsync(targetWebhookUrl, formattedPayload, server); }
                                    catch (Exception ex) { _logAction(LogLevel.Error, "[ChatRouter] Background dispatch failed.", "SendMessage", ex); }
                                });
                                _logAction(LogLevel.Debug, $"[ChatRouter] Forwarded flat message to {channel}.", "SendMessage", null);
                            }
                        }
                    }
                }

                // Also reached when "message" is absent or blank, so a request that forwards
                // nothing still reports success.
                return ("{\"success\":true}", 200, "application/json; charset=utf-8");
            }
            catch (JsonException ex)
            {
                _logAction(LogLevel.Error, $"Failed to parse /sendmessage payload: {ex.Message}", "SendMessage", ex);
                // The serializer builds this body because the exception text may contain quotes
                // that would break a hand-written JSON string.
                return (JsonSerializer.Serialize(new { error = "Invalid JSON. " + ex.Message }), 400, "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"[ChatRouter] Internal Error: {ex.Message}", "SendMessage", ex);
                return ("{\"error\":\"Internal Server Error\"}", 500, "application/json; charset=utf-8");
            }
        }

        /// <summary>
        /// Resolves one webhook for the channel, then cleans, dedupes and formats each chat entry
        /// into one multi-line payload sent as a single dispatch.
        /// </summary>
        private async Task<(string, int, string)> ProcessChatBatch(JsonElement chatsArray, string server, string channel, ProcessEntry? botAccount)
        {
            // Grab Webhooks
            var serverConfig = _db.GetServerConfig(server);
            var allianceConfig = _db.GetAllianceConfigs(server).FirstOrDefault(a => a.AllianceName.Equals(botAccount?.Alliance, StringComparison.OrdinalIgnoreCase));
            string targetWebhookUrl = "";

            switch (channel.ToLower())
            {
                case "world": targetWebhookUrl = serverConfig?.WorldChatWebhook ?? ""; break;
                case "alliance": targetWebhookUrl = allianceConfig?.AllianceChatWebhook ?? ""; break;
                case "scoutreports": targetWebhookUrl = serverConfig?.ScoutReportWebhook ?? ""; break;
                case "defense":
                    string dA = allianceConfig?.DefenseReportWebhook;
                    string dS = serverConfig?.DefenseReportWebhook;
                    targetWebhookUrl = !string.IsNullOrWhiteSpace(dA) ? dA : dS ?? "";
                    break;
            }

            // This returns before any entry is hashed, so these chats are not marked as seen and
            // would be forwarded once a webhook is configured. The status is 200 even though the
            // body is an error.
            if (string.IsNullOrWhiteSpace(targetWebhookUrl))
                return ("{\"error\":\"No webhook configured for this channel.\"}", 200, "application/json; charset=utf-8");

            var sb = new StringBuilder();

            foreach (JsonElement chat in chatsArray.EnumerateArray())
            {
                // GetRawText keeps the JSON text as written: 12345 stays 12345, and a string keeps
                // its quotes. It is only used inside the dedupe key.
                string time = chat.TryGetProperty("time", out var tEl) ? tEl.GetRawText() : "";
                string rawFrom = chat.TryGetProperty("from", out var fEl) ? (fEl.GetString() ?? "") : "";
                string rawMessage = chat.TryGetProperty("message", out var mEl) ? (mEl.GetString() ?? "") : "";

                // Tags are stripped and entities decoded first, then Latin-1 mojibake is repaired,
                // so both the dedupe key and the regex below see readable text.
                string cleanFrom = FixMojibake(StripEvonyHtml(rawFrom));
                string cleanMessage = FixMojibake(StripEvonyHtml(rawMessage));

                // Lines with no sender are labelled "System", which also keeps them out of the
                // location-request check below.
                if (string.IsNullOrWhiteSpace(cleanFrom)) cleanFrom = "System";

                // --- Global Deduplication ---
                string hash = ComputeHash(server + "_" + channel + "_" + time + "_" + cleanFrom + "_" + cleanMessage);
                // The time is part of the key, so the same text from the same sender at a
                // different time is forwarded again. For example, "s1_world_12345_Bob_hi" is
                // hashed.
                if (_seenMessages.TryAdd(hash, DateTime.UtcNow))
                {
                    // "&" is escaped first so the entities added next are not escaped twice.
                    // Escaping runs before link rewriting, so the generated anchors stay real
                    // markup while the user's angle brackets become entities.
                    string displayFrom = cleanFrom.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    string displayMessage = cleanMessage.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    displayMessage = EnhanceEvonyLinks(server, displayMessage);

                    // Check for automated C2 trigger: "Where is X"
                    if (cleanFrom != "System")
                    {
                        // Matches only at the start of the line, ignoring case. "Where is Bob_77
                        // now?" captures "Bob_77"; a name shorter than 3 characters does not
                        // match.
                        var match = Regex.Match(cleanMessage, @"(?i)^\s*where\s+is\s+([a-zA-Z0-9_]{3,16})");
                        if (match.Success)
                        {
                            string targetLord = match.Groups[1].Value;
                            // The lookup runs in the background so the batch reply is not delayed.
                            // It is queued once per new line because it sits inside the dedupe
                            // check.
                            _ = Task.Run(() => ProcessLocationRequest(server, cleanFrom, targetLord));
                        }
                    }

                    // Substring tests catch "defense" and "scoutreports", whose lines are report
                    // links with no author prefix.
                    if (channel.IndexOf("defense", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        channel.IndexOf("scout", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Cleanly format report links without author bracketing
                        sb.AppendLine(displayMessage);
                    }
                    else
                    {
                        // Produces, for example, "<b>[Bob]</b>: hi", which becomes "**[Bob]**: hi"
                        // for Markdown webhooks.
                        sb.AppendLine($"<b>[{displayFrom}]</b>: {displayMessage}");
                    }
                }
            }

            // Nothing is sent when every entry was a duplicate.
            if (sb.Length > 0)
            {
                string formattedPayload = AdaptMessageForPlatform(targetWebhookUrl, sb.ToString());
                _ = Task.Run(async () => {
                    try { await _notificationService.DispatchToWebhookAsync(targetWebhookUrl, formattedPayload, server); }
                    catch (Exception ex) { _logAction(LogLevel.Error, "[ChatRouter] Background dispatch failed.", "SendMessage", ex); }
                });
                _logAction(LogLevel.Debug, $"[ChatRouter] Forwarded new {channel} batch.", "SendMessage", null);
            }

            return ("{\"success\":true}", 200, "application/json; charset=utf-8");
        }

        /// <summary>
        /// Stores the alert's short text on the bot account, then forwards the full text once to
        /// the defense webhook.
        /// </summary>
        private async Task<(string, int, string)> ProcessSystemAlert(JsonElement root, string server, string channel, ProcessEntry? botAccount)
        {
            string rawMessage = root.TryGetProperty("message", out var mEl) ? (mEl.GetString() ?? "") : "";
            string cleanMessage = FixMojibake(StripEvonyHtml(rawMessage));

            // 1. Update NEATO_Note for the lord
            string shortMessage = root.TryGetProperty("shortMessage", out var sEl) ? (sEl.GetString() ?? rawMessage) : rawMessage;
            // shortMessage falls back to the full raw message when it is absent or null.
            string cleanShort = FixMojibake(StripEvonyHtml(shortMessage));
            // The account update happens before the dedupe check, so repeated alerts still refresh
            // the note and LastSeen.
            if (botAccount != null && !string.IsNullOrWhiteSpace(cleanShort))
            {
                botAccount.NEATO_Note = cleanShort;
                botAccount.LastSeen = DateTime.UtcNow;
                _db.AddOrUpdateAccount(botAccount);
            }

            // 2. Dedupe and forward to defense webhook
            var hash = ComputeHash(server + "_system_" + cleanMessage);
            // The key holds only the server and the message, so the same alert reported by several
            // bots on one server is forwarded once.
            if (_seenMessages.TryAdd(hash, DateTime.UtcNow))
            {
                var serverConfig = _db.GetServerConfig(server);
                var allianceConfig = _db.GetAllianceConfigs(server).FirstOrDefault(a => a.AllianceName.Equals(botAccount?.Alliance, StringComparison.OrdinalIgnoreCase));
                string aDef = allianceConfig?.DefenseReportWebhook;
                string sDef = serverConfig?.DefenseReportWebhook;
                // Same precedence as the defense channel: alliance webhook, then server webhook,
                // then "".
                string targetWebhookUrl = !string.IsNullOrWhiteSpace(aDef) ? aDef : sDef ?? "";

                if (!string.IsNullOrWhiteSpace(targetWebhookUrl))
                {
                    string displayMessage = cleanMessage.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    // The bold header and the "\n" survive AdaptMessageForPlatform, which turns
                    // the header into "**SYSTEM ALERT**" for Markdown targets.
                    string formattedPayload = AdaptMessageForPlatform(targetWebhookUrl, $"<b>SYSTEM ALERT</b>\n{displayMessage}");

                    _ = Task.Run(async () => {
                        try { await _notificationService.DispatchToWebhookAsync(targetWebhookUrl, formattedPayload, server); }
                        catch (Exception ex) { _logAction(LogLevel.Error, "[ChatRouter] Background dispatch failed.", "SendMessage", ex); }
                    });

                    _logAction(LogLevel.Debug, $"[ChatRouter] System Alert Forwarded: {cleanShort}", "SendMessage", null);
                }
            }

            return ("{\"success\":true}", 200, "application/json; charset=utf-8");
        }

        /// <summary>
        /// Runs unawaited from ProcessChatBatch, so every failure is caught and logged here. Its
        /// reply is queued as a SCRIPT command addressed to "LORD:" plus the configured boss name.
        /// </summary>
        private void ProcessLocationRequest(string server, string searcherName, string targetLord)
        {
            try
            {
                var config = _db.GetServerConfig(server);
                string bossName = config?.ServerBoss ?? "";

                // Without a boss account nothing can deliver the reply, so the request is dropped
                // with a warning.
                if (string.IsNullOrWhiteSpace(bossName))
                {
                    _logAction(LogLevel.Warning, $"[C2 Intercept] Target search failed. No ServerBoss assigned for {server}.", "ChatRouter", null);
                    return;
                }

                // Query the local tactical map database for the target
                var resultTable = _db.GetFilteredMapData(server, "Any State", targetLord, "", "EXACT", "LIKE", "prestige");
                // The searcher's name is escaped once and reused in both the not-found and found
                // scripts.
                string safeSearcher = EscapeScriptText(searcherName);

                if (resultTable == null || resultTable.Rows.Count == 0)
                {
                    // Reply to the searcher with a whisper
                    string notFoundScript = $"command \"whisper \\\"{safeSearcher}\\\" \\\"Target '{targetLord}' not found in the tactical map database.\\\"\"";
                    // The not-found reply goes out as a whisper. targetLord needs no escaping here
                    // because the regex limits it to letters, digits and underscores.
                    _db.QueueCommand(server, $"LORD:{bossName}", "SCRIPT", notFoundScript);
                    return;
                }

                // Build a native multi-line text report
                var reportBuilder = new StringBuilder();
                // The first row supplies the lord summary, and each row is then treated as one
                // city.
                DataRow firstRow = resultTable.Rows[0];
                string lordName = firstRow["Lord Name"]?.ToString() ?? targetLord;
                string alliance = firstRow["Alliance"]?.ToString() ?? "--";
                // The N0 format adds group separators, e.g. 1234567 becomes "1,234,567" under an
                // English culture. A null prestige prints 0.
                long prestige = firstRow["Prestige"] != DBNull.Value ? Convert.ToInt64(firstRow["Prestige"]) : 0L;
                string lastActive = "Unknown";
                if (firstRow["Last Active"] != DBNull.Value && DateTime.TryParse(firstRow["Last Active"].ToString(), out DateTime lastActiveTime))
                {
                    // The stored time is treated as UTC. 90 minutes elapsed gives "90m ago", and
                    // 2.5 days gives "2d ago".
                    lastActiveTime = DateTime.SpecifyKind(lastActiveTime, DateTimeKind.Utc);
                    TimeSpan elapsed = DateTime.UtcNow - lastActiveTime;
                    lastActive = elapsed.TotalDays < 1 ? $"{(int)elapsed.TotalMinutes}m ago" : $"{(int)elapsed.TotalDays}d ago";
                }

                reportBuilder.AppendLine($"{lordName} [{alliance}] {prestige:N0} ({lastActive})");
                reportBuilder.AppendLine("-----------------------------------------");

                var cityCoordsList = new List<string>();
                var cityFieldsList = new List<string>();
                foreach (DataRow row in resultTable.Rows)
                {
                    string coords = row["Coords"]?.ToString() ?? "";
                    string cityName = row["City Name"]?.ToString() ?? "City";
                    string fieldId = row["FieldId"]?.ToString() ?? "0";

                    // Rows with blank coordinates are skipped in both lists, which keeps the
                    // coordinate and field-id lists index-aligned.
                    if (!string.IsNullOrWhiteSpace(coords))
                    {
                        cityCoordsList.Add($"'{coords}'");
                        cityFieldsList.Add(fieldId);
                        reportBuilder.AppendLine($"{cityName} ({coords})");
                    }
                }

                reportBuilder.AppendLine();
                // Adds a field-id line to the report, e.g. "fids=[12,34]".
                reportBuilder.AppendLine($"fids=[{string.Join(",", cityFieldsList)}]");

                // Each coordinate is single-quoted, e.g. ['100,200','300,400'], so the array can
                // sit inside the double-quoted whisper argument.
                string cityCoordsArray = $"[{string.Join(",", cityCoordsList)}]";

                // Format report string cleanly for injection scripting block
                string safeReport = reportBuilder.ToString()
                    .Replace("\"", "'")
                    .Replace("\r\n", "\\n")
                    .Replace("\n", "\\n");

                // Compile and send the script back to the searcher via mail and whisper
                string whisperScript = $"dummy=1\n" +
                                       $"command \"mail \\\"{safeSearcher}\\\" \\\"Target Intel: {EscapeScriptText(lordName)} ({lastActive})\\\" \\\"{safeReport}\\\"\"\n" +
                                       $"whisper \"{safeSearcher}\" \"{cityCoordsArray}\"";

                // The mail body had double quotes changed to single and line breaks turned into
                // literal \n, so the whole report fits in one quoted script argument. The script
                // then mails the report and whispers the coordinate array.
                _db.QueueCommand(server, $"LORD:{bossName}", "SCRIPT", whisperScript.Trim());
                _logAction(LogLevel.Info, $"[C2 Intercept] Found {resultTable.Rows.Count} cities for {lordName}. Dispatched simplified intel report to {searcherName}.", "ChatRouter", null);
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"[C2 Intercept] Failed to process location request: {ex.Message}", "ChatRouter", ex);
            }
        }

        /// <summary>
        /// Removes backslashes, turns double quotes into single quotes and turns CR and LF into
        /// spaces, so a value cannot end or split a quoted script argument. For example, a"b\c
        /// becomes a'bc.
        /// </summary>
        private static string EscapeScriptText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            return value.Replace("\\", "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Replaces each battle-report URL with four anchors: the game page, the raw XML, an
        /// external calculator and a local report path built from the server name, date folder and
        /// 32-hex id.
        /// </summary>
        private string EnhanceEvonyLinks(string serverName, string message)
        {
            // Blank input is returned as is, including null.
            if (string.IsNullOrWhiteSpace(message)) return message;

            // 1. Identify full battle report URLs including subdomain (e.g. http://battle4519.evony.com/logfile/...)
            string pattern = @"(?:https?://)?(?:www\.)?battle([a-zA-Z0-9]+)\.evony\.com/(?:default\.html\?)?(logfile/(\d{8})/\w+/\w+/(?:\w+_)?([a-fA-F0-9]{32})\.xml)";

            // Group 1 is the battle-host suffix, group 2 the logfile path, group 3 the eight-digit
            // folder and group 4 the 32-hex id.
            return Regex.Replace(message, pattern, m =>
            {
                string instanceNum = m.Groups[1].Value; // e.g. "4519" or "4584"
                string xmlPath = m.Groups[2].Value; // e.g. logfile/20260523/logs/7a/4519_2_20260523120219_E7D4B7F956FF6966E1437C240414B87A.xml
                string dateStr = m.Groups[3].Value; // e.g. 20260523
                string hexHash = m.Groups[4].Value; // e.g. E7D4B7F956FF6966E1437C240414B87A

                string webUrl = $"http://battle{instanceNum}.evony.com";
                string gameLink = $"{webUrl}/default.html?{xmlPath}";
                string xmlUrl = $"{webUrl}/{xmlPath}";
                string localLink = $"http://botfather.local:8025/reports/{serverName}/{dateStr}/b{hexHash}";

                // Consolidate action into official xml_url based tool format with clean spaces instead of plus symbols
                string dxCalcLink = $"http://dxcalc.com/age1?load_xml=Load%20Report&amp;xml_url={xmlUrl}";

                // The calculator URL writes "&amp;" so it stays valid inside HTML.
                // AdaptMessageForPlatform decodes it back to "&" for Markdown targets.
                return $"<a href=\"{gameLink}\">[evony]</a> <a href=\"{xmlUrl}\">[xml]</a> <a href=\"{dxCalcLink}\">[dxCalc]</a> <a href=\"{localLink}\">[local]</a>";
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Decodes entities, removes only textformat and font tags, and normalises full-width
        /// parentheses. Blank input becomes "".
        /// </summary>
        private string StripEvonyHtml(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            // Decoding runs before tag stripping, so an entity-encoded font tag is removed too.
            string clean = WebUtility.HtmlDecode(input);
            // Targeted strip of Evony textformat and font tags ONLY. 
            // Absolutely NO generic <.*?> matching so raw <...> chat text remains intact.
            clean = Regex.Replace(clean, @"</?(textformat|font)[^>]*>", "", RegexOptions.IgnoreCase);

            // Standardize full-width parentheses (also in their mis-decoded form) to ASCII half-width for clean message matching
            return clean.Replace("ï¼ˆ", "(").Replace("ï¼‰", ")").Replace("（", "(").Replace("）", ")").Trim();
        }

        /// <summary>
        /// Only webhook URLs containing discord.com or slack.com are converted to Markdown. Any
        /// other URL gets the HTML unchanged.
        /// </summary>
        private string AdaptMessageForPlatform(string webhookUrl, string htmlMessage)
        {
            // A blank URL passes the text through. Callers only reach this with a non-blank URL.
            if (string.IsNullOrWhiteSpace(webhookUrl)) return htmlMessage;

            // Custom platform formatting adaptations
            if (webhookUrl.IndexOf("discord.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                webhookUrl.IndexOf("slack.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 1. Convert <a> references to inline Markdown links for Discord/Slack
                htmlMessage = Regex.Replace(htmlMessage, @"<a\s+href=""([^""]+)"">([^<]+)</a>", "[$2]($1)", RegexOptions.IgnoreCase);

                // 2. Convert core styling tags for Discord/Slack
                return htmlMessage
                    .Replace("<b>", "**").Replace("</b>", "**")
                    .Replace("<i>", "*").Replace("</i>", "*")
                    .Replace("<u>", "__").Replace("</u>", "__")
                    .Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">");
            }

            // Other platforms receive the HTML unchanged
            return htmlMessage;
        }

        /// <summary>
        /// Removes entries older than five minutes from the shared dedupe map, after which a repeat
        /// is forwarded again. It only runs when a request arrives.
        /// </summary>
        private void CleanupMemoryBuffer()
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            // The snapshot is taken with ToList before removal, and TryRemove tolerates a key
            // another request already removed.
            var expiredKeys = _seenMessages.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList();
            foreach (var key in expiredKeys) _seenMessages.TryRemove(key, out _);
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. A new hasher is
        /// created per call, so concurrent requests share no hasher.
        /// </summary>
        private string ComputeHash(string rawData)
        {
            using var sha256 = SHA256.Create();
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            var builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) builder.Append(bytes[i].ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Repairs UTF-8 text that was read as Latin-1. Pure ASCII and text with any character
        /// above 255 are returned unchanged.
        /// </summary>
        private string FixMojibake(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return input;

            // If the string is already clean ASCII, return it immediately
            if (input.All(c => c < 128)) return input;

            // Characters outside Latin-1 mean the text is already properly decoded
            if (input.Any(c => c > 255)) return input;

            try
            {
                // Reinterpret the Latin-1 characters as raw UTF-8 bytes
                byte[] originalBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(input);
                // For example, "Ã©" becomes bytes C3 A9, which decode as UTF-8 to "é".
                string fixedText = Encoding.UTF8.GetString(originalBytes);

                // If the conversion was successful, return the clean version
                if (!fixedText.Contains("\uFFFD"))  // Unicode replacement character
                {
                    // A result with no U+FFFD means every byte sequence was valid UTF-8.
                    return fixedText;
                }
                // Any invalid sequence keeps the original, so real Latin-1 text such as "café" is
                // left alone.
                return input;
            }
            catch
            {
                // Any encoding failure also falls back to the unchanged input.
                return input;
            }
        }
    }
}
