using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class DiplomacyHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;
        private readonly NotificationService _notificationService;

        public DiplomacyHandler(DatabaseManager db, Action<LogLevel, string, string, Exception?> logAction)
        {
            _db = db;
            _logAction = logAction;
            _notificationService = new NotificationService(_db);
        }

        public async Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            await Task.CompletedTask;

            if (context.Request.HttpMethod != "POST")
                return ("{\"error\":\"Only POST requests are supported.\"}", 405, "application/json; charset=utf-8");

            if (string.IsNullOrWhiteSpace(requestBody))
                return ("{\"error\":\"Payload is empty.\"}", 400, "application/json; charset=utf-8");

            try
            {
                var payload = JsonSerializer.Deserialize<DiplomacyPayload>(requestBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (payload != null && !string.IsNullOrWhiteSpace(payload.ServerName) && payload.Relations != null)
                {
                    string serverName = payload.ServerName.ToLower();
                    string syncingAlliance = !string.IsNullOrWhiteSpace(payload.AllianceName) ? payload.AllianceName : "Unknown";

                    // Pinpoint this server's Main Alliance dynamically
                    var serverCfg = _db.GetServerConfig(serverName);
                    string mainAlliance = "Unknown";

                    if (serverCfg != null && !string.IsNullOrWhiteSpace(serverCfg.ServerBoss))
                    {
                        var bossAccount = _db.GetAccountByLordName(serverName, serverCfg.ServerBoss);
                        if (bossAccount != null && !string.IsNullOrWhiteSpace(bossAccount.Alliance))
                        {
                            mainAlliance = bossAccount.Alliance;
                        }
                    }

                    // Only update the global DB if we are 100% sure the sender is part of the Main Alliance or we couldn't verify
                    if (syncingAlliance.Equals(mainAlliance, StringComparison.OrdinalIgnoreCase) || mainAlliance == "Unknown")
                    {
                        _db.UpdateDiplomacy(serverName, payload.Relations);
                        _logAction(LogLevel.Info, $"[API] Main Diplomacy synced for {serverName} ({payload.Relations.Count} records).", "TcpListener", null);
                    }
                    else
                    {
                        _logAction(LogLevel.Info, $"[API] Sister Diplomacy checked for {syncingAlliance} on {serverName}.", "TcpListener", null);
                    }

                    if (mainAlliance != "Unknown" && mainAlliance != "-UNALLIED-" && !syncingAlliance.Equals(mainAlliance, StringComparison.OrdinalIgnoreCase))
                    {
                        var incomingDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var rel in payload.Relations)
                        {
                            if (!string.IsNullOrWhiteSpace(rel.Alliance))
                            {
                                incomingDict[rel.Alliance] = rel.Relation ?? "None";
                            }
                        }

                        var globalDiplomacy = _db.GetDiplomacy(serverName);
                        var globalDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        if (globalDiplomacy != null)
                        {
                            foreach (var rel in globalDiplomacy)
                            {
                                if (!string.IsNullOrWhiteSpace(rel.Alliance))
                                {
                                    globalDict[rel.Alliance] = rel.Relation ?? "None";
                                }
                            }
                        }

                        var mismatches = new List<string>();

                        foreach (var kvp in globalDict)
                        {
                            string mainRel = kvp.Value;
                            string sisterRel = incomingDict.TryGetValue(kvp.Key, out var rel) ? rel : "None";

                            if (!kvp.Key.Equals(mainAlliance, StringComparison.OrdinalIgnoreCase) && !kvp.Key.Equals(syncingAlliance, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!mainRel.Equals(sisterRel, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!(mainRel.Equals("Enemy", StringComparison.OrdinalIgnoreCase) && sisterRel.Equals("None", StringComparison.OrdinalIgnoreCase)) &&
                                        !(mainRel.Equals("Neutral", StringComparison.OrdinalIgnoreCase) && sisterRel.Equals("None", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        mismatches.Add($"• <b>{kvp.Key}</b>: Main is <i>{mainRel}</i>, but {syncingAlliance} is <i>{sisterRel}</i>");
                                    }
                                }
                            }
                        }

                        foreach (var kvp in incomingDict)
                        {
                            string sisterRel = kvp.Value;
                            if (!kvp.Key.Equals(syncingAlliance, StringComparison.OrdinalIgnoreCase) &&
                                !kvp.Key.Equals(mainAlliance, StringComparison.OrdinalIgnoreCase) && 
                                !globalDict.ContainsKey(kvp.Key))
                            {
                                mismatches.Add($"• <b>{kvp.Key}</b>: {syncingAlliance} is <i>{sisterRel}</i>, but Main is <i>None</i>");
                            }
                        }

                        if (mismatches.Count > 0)
                        {
                            string mismatchText = string.Join("\n", mismatches.Take(25));
                            if (mismatches.Count > 25)
                            {
                                mismatchText += $"\n\n<i>...and {mismatches.Count - 25} more mismatches omitted for size.</i>";
                            }

                            string alertMsg = $"🚨 <b>DIPLOMACY MISMATCH DETECTED</b> 🚨\n\nSister Alliance <b>{syncingAlliance}</b> just synced its diplomacy, and it does not match the Main Alliance (<b>{mainAlliance}</b>).\n\n<b>Differences:</b>\n{mismatchText}";

                            _ = Task.Run(async () =>
                            {
                                await _notificationService.SendNotificationAsync(serverName, "Defense", alertMsg, "Diplomacy Alert", mainAlliance);
                            });

                            _logAction(LogLevel.Warning, $"[C2] Diplomacy mismatch logged between {syncingAlliance} and {mainAlliance}", "TcpListener", null);
                        }
                    }

                    string successResponse = $"{{\"status\":\"success\", \"message\":\"Processed {payload.Relations.Count} diplomacy records.\"}}";
                    return (successResponse, 200, "application/json; charset=utf-8");
                }

                return ("{\"error\":\"Invalid payload structure or missing ServerName.\"}", 400, "application/json; charset=utf-8");
            }
            catch (JsonException ex)
            {
                _logAction(LogLevel.Error, $"Failed to parse diplomacy payload: {ex.Message}", "TcpListener", ex);
                return (JsonSerializer.Serialize(new { error = "Invalid JSON. " + ex.Message }), 400, "application/json; charset=utf-8");
            }
        }
    }
}
