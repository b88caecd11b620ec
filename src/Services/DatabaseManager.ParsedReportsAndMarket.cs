/*
 * Stores parsed scout and battle reports and market order-book snapshots in per-server SQLite
 * databases, and reads back best-price history. Each method gets a connection string from
 * GetDynamicServerConnectionString for a server and a database kind ("Reports", "Market", "Map" or
 * empty). It then opens a fresh connection while holding the shared _serverDbLock, so calls that
 * take the lock run one at a time. Scout saves fill missing names from map intel, upsert the row
 * by reportId, link the map tile in the background, and flag and announce high-value targets at
 * most once per coordinate every 24 hours. Market syncs write eight ranked books in one
 * transaction, then bump a heartbeat row in the server's config database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MibeFen.Managers;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Inserts one failed-scout row into the Reports database. Unlike DeleteFailedScout, it
        /// runs no schema check first, so the FailedScouts table must already exist or the insert
        /// throws to the caller.
        /// </summary>
        public void SaveFailedScout(string serverName, string coords, string targetLord, string reason)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO FailedScouts (coords, targetLord, reason) VALUES (@coords, @lord, @reason);";
                cmd.Parameters.AddWithValue("@coords", coords);
                cmd.Parameters.AddWithValue("@lord", targetLord);
                cmd.Parameters.AddWithValue("@reason", reason);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every FailedScouts row whose coords match exactly, so one call clears all
        /// failures logged for a tile. Coords with no rows make this a no-op.
        /// </summary>
        public void DeleteFailedScout(string serverName, string coords)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                // v1.7.1.46 SCHEMA GUARD: Ensure target table exists anywhere this is called
                EnsureServerDatabaseInitialized(conn, serverName, "Reports");

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM FailedScouts WHERE coords = @coords;";
                cmd.Parameters.AddWithValue("@coords", coords);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Saves one scout report keyed by reportId. The order matters: placeholder names are first
        /// replaced from map intel, totals are then derived, and the row is upserted under the
        /// lock. Only after the row exists do the map link and the high-value flag and alert run.
        /// </summary>
        public void SaveParsedScoutReport(string serverName, string reportId, int fieldId, string coords, string lord, string alliance,
                                          long gold, long food, long wood, long stone, long iron,
                                          string defenseJson, string troopsJson, string attName, string attCity, string attCoords, string defCity, long loyalty, long population,
                                          string buildingsJson, string techsJson, string heroJson, string attHeroJson, string attAlliance)
        {
            // 1.6.8.2: Forter Intel Lookup
            var intel = GetMapIntelByCoords(serverName, coords);
            // The defender alliance counts as missing when it is blank, "Unknown" or "-". Only
            // then, and only if intel has a non-blank alliance, is it replaced, so a real alliance
            // parsed from the report always wins over map intel.
            if (string.IsNullOrWhiteSpace(alliance) || alliance == "Unknown" || alliance == "-")
            {
                if (!string.IsNullOrWhiteSpace(intel.Alliance)) alliance = intel.Alliance;
            }
            // A lord equal to defCity is treated as a misparse where the city name was read as the
            // lord name, and is replaced like a blank or "Unknown" one.
            if (string.IsNullOrWhiteSpace(lord) || lord == "Unknown" || lord == defCity)
            {
                if (!string.IsNullOrWhiteSpace(intel.Lord)) lord = intel.Lord;
            }

            // 1.7.1.62 INTEL: Attacker Coordinate Enrichment
            // If the report lacks a target alliance, but we know the attacker city's location, we can infer 
            // their alliance from our intercepted map grid! (Mirroring 1.6.8.2 Forter logic for the offender).
            if (!string.IsNullOrWhiteSpace(attCoords))
            {
                // The attacker side works differently from the defender side. A non-blank alliance
                // from intel at attCoords always overrides attAlliance, even when the report
                // already carried one.
                var attIntel = GetMapIntelByCoords(serverName, attCoords);
                if (!string.IsNullOrWhiteSpace(attIntel.Alliance))
                {
                    attAlliance = attIntel.Alliance;
                }
                // In case the block identity was corrupted (e.g. matched defCity or "Scout"), 
                // snag the true lord attached to the scout launch spot.
                if (!string.IsNullOrWhiteSpace(attIntel.Lord))
                {
                    // attName is replaced only when it is blank, equals "Unknown" or contains
                    // "Scout". The Contains check is case-sensitive, so "scout" in lower case is
                    // kept.
                    if (string.IsNullOrWhiteSpace(attName) || attName.Contains("Scout") || attName == "Unknown")
                    {
                        attName = attIntel.Lord;
                    }
                }
            }

            // The five resources are summed as long. For example, 1,000,000,000 gold plus
            // 4,000,000,000 food gives 5,000,000,000, which alone reaches the alert threshold
            // below.
            long totalRes = gold + food + wood + stone + iron;
            long totalBurn = CalculateTroopBurn(troopsJson);
            long defScore = CalculateDefScore(troopsJson, defenseJson);

            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // On a repeated reportId only the listed columns are refreshed. fieldId, coords,
                // targetLord, the five per-resource amounts, attackerName, attackerCity,
                // attackerCoords and defenderCity keep the values from the first save.
                // targetAlliance changes only when the new value is not 'Unknown', and scoutTime
                // is reset to now.
                cmd.CommandText = @"
                    INSERT INTO ScoutReports (
                        reportId, fieldId, coords, targetLord, targetAlliance, 
                        gold, food, wood, stone, iron, defenseJson, troopsJson, scoutTime,
                        attackerName, attackerAlliance, attackerCity, attackerCoords, defenderCity,
                        loyalty, population, buildingsJson, techsJson, heroJson, attackerHeroJson,
                        totalRes, totalBurn, defScore
                    ) VALUES (
                        @id, @fieldId, @coords, @lord, @alliance, 
                        @gold, @food, @wood, @stone, @iron, @def, @troops, CURRENT_TIMESTAMP,
                        @attName, @attAlly, @attCity, @attCoords, @defCity,
                        @loyalty, @pop, @buildings, @techs, @hero, @attHero,
                        @totalRes, @totalBurn, @defScore
                    )
                    ON CONFLICT(reportId) DO UPDATE SET 
                        defenseJson = excluded.defenseJson,
                        troopsJson = excluded.troopsJson,
                        targetAlliance = CASE WHEN excluded.targetAlliance != 'Unknown' THEN excluded.targetAlliance ELSE targetAlliance END,
                        loyalty = excluded.loyalty,
                        population = excluded.population,
                        buildingsJson = excluded.buildingsJson,
                        techsJson = excluded.techsJson,
                        heroJson = excluded.heroJson,
                        attackerHeroJson = excluded.attackerHeroJson,
                        totalRes = excluded.totalRes,
                        totalBurn = excluded.totalBurn,
                        defScore = excluded.defScore,
                        attackerAlliance = excluded.attackerAlliance,
                        scoutTime = CURRENT_TIMESTAMP;";

                cmd.Parameters.AddWithValue("@id", reportId);
                cmd.Parameters.AddWithValue("@fieldId", fieldId);
                cmd.Parameters.AddWithValue("@coords", coords);
                cmd.Parameters.AddWithValue("@lord", lord);
                cmd.Parameters.AddWithValue("@alliance", alliance);
                cmd.Parameters.AddWithValue("@gold", gold);
                cmd.Parameters.AddWithValue("@food", food);
                cmd.Parameters.AddWithValue("@wood", wood);
                cmd.Parameters.AddWithValue("@stone", stone);
                cmd.Parameters.AddWithValue("@iron", iron);
                cmd.Parameters.AddWithValue("@def", defenseJson);
                cmd.Parameters.AddWithValue("@troops", troopsJson);
                // 1.5.8: Advanced Scout Fields
                cmd.Parameters.AddWithValue("@attName", attName);
                cmd.Parameters.AddWithValue("@attAlly", attAlliance);
                cmd.Parameters.AddWithValue("@attCity", attCity);
                cmd.Parameters.AddWithValue("@attCoords", attCoords);
                cmd.Parameters.AddWithValue("@defCity", defCity);
                cmd.Parameters.AddWithValue("@loyalty", loyalty);
                cmd.Parameters.AddWithValue("@pop", population);
                cmd.Parameters.AddWithValue("@buildings", buildingsJson);
                cmd.Parameters.AddWithValue("@techs", techsJson);
                cmd.Parameters.AddWithValue("@hero", heroJson);
                // Only the attacker hero JSON falls back to "{}" when null. Every other JSON
                // argument is bound exactly as passed.
                cmd.Parameters.AddWithValue("@attHero", attHeroJson ?? "{}");
                cmd.Parameters.AddWithValue("@totalRes", totalRes);
                cmd.Parameters.AddWithValue("@totalBurn", totalBurn);
                cmd.Parameters.AddWithValue("@defScore", defScore);
                cmd.ExecuteNonQuery();

                // SLICE 8: Linked Intelligence
                // 1.7.4.1: Link the Scout Report back to the physical Map tile database
                if (totalRes > 0 || troopsJson != "{}" || defenseJson != "{}")
                {
                    // The tile link runs only when the report carries resources or non-"{}" troop
                    // or defense JSON. It runs on the thread pool, on its own connection to the
                    // Map database, and does not take _serverDbLock. Its task is not awaited, and
                    // failures are only logged at Debug, so the save neither waits for the link
                    // nor fails because of it.
                    Task.Run(() =>
                    {
                        try
                        {
                            string mapConnStr = GetDynamicServerConnectionString(serverName, "Map");
                            using var mConn = new SqliteConnection(mapConnStr);
                            mConn.Open();
                            using var mCmd = mConn.CreateCommand();
                            // If no MapData row has this fieldId, the update changes nothing and
                            // raises no error.
                            mCmd.CommandText = "UPDATE MapData SET lastScoutReportId = @reportId WHERE fieldId = @fieldId;";
                            mCmd.Parameters.AddWithValue("@reportId", reportId);
                            mCmd.Parameters.AddWithValue("@fieldId", fieldId);
                            mCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            OnLog?.Invoke(LogLevel.Debug, $"[Map Link] Failed to link Report {reportId} to Map Tile {fieldId}: {ex.Message}", "Database", null);
                        }
                    });
                }

                // v1.8.0.2 WHALE HUNTER: Auto-Flag high-value scout targets and fire Telegram alert
                if (totalRes >= 5000000000L || totalBurn >= 10000000L) // 5b resources or 10m/hr burn
                {
                    // 1. Favorite the report
                    using (var fCmd = conn.CreateCommand())
                    {
                        // The flag is set on the still-open Reports connection, inside the lock
                        // and after the upsert, so the row already exists. It sets isFavorite to 1
                        // outright rather than toggling it, so saving a flagged report again keeps
                        // it flagged.
                        fCmd.CommandText = "UPDATE ScoutReports SET isFavorite = 1 WHERE reportId = @id;";
                        fCmd.Parameters.AddWithValue("@id", reportId);
                        fCmd.ExecuteNonQuery();
                    }

                    // 2. Format Deltas String: "d: 3.30m t: 41.52m w: 12.62m"
                    string troopsStr = "";
                    try {
                        // troopsJson is read as a map of unit name to count. Invalid JSON or
                        // non-integer values are swallowed by the empty catch, which leaves
                        // troopsStr empty so the Troops section is left out of the message.
                        var tDict = JsonSerializer.Deserialize<Dictionary<string, long>>(troopsJson);
                        if (tDict != null) {
                            // This case-insensitive alias table maps unit names to short codes,
                            // and several names share one code (Workers and Peasants both become
                            // "wo"). Names not in the table fall back to the lower-cased key, and
                            // counts of zero or less are skipped. For example,
                            // {"Warriors":3300000,"Ballista":0} yields "w: 3.30m".
                            var tMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                                {"Workers","wo"},{"Peasants","wo"},{"Warriors","w"},{"Militia","w"},{"Scouts","s"},{"Scouter","s"},
                                {"Pikemen","p"},{"Swordsmen","sw"},{"Archers","a"},{"Archer","a"},{"Cavalry","c"},{"Light Cavalry","c"},
                                {"Cataphracts","cata"},{"Heavy Cavalry","cata"},{"Transporters","t"},{"Carriage","t"},
                                {"Ballistas","b"},{"Ballista","b"},{"Battering Rams","r"},{"Battering Ram","r"},{"Catapults","cp"},{"Catapult","cp"}
                            };
                            var items = new List<string>();
                            foreach (var kvp in tDict) {
                                if (kvp.Value > 0) {
                                    string mName = tMap.TryGetValue(kvp.Key, out var mn) ? mn : kvp.Key.ToLower();
                                    items.Add($"{mName}: {FormatNum(kvp.Value)}");
                                }
                            }
                            troopsStr = string.Join(" ", items);
                        }
                    } catch {}

                    string defStr = "";
                    try {
                        // Defense JSON is shortened the same way as troops, with its own alias
                        // table. A parse failure leaves defStr empty, which drops the
                        // Fortifications section.
                        var dDict = JsonSerializer.Deserialize<Dictionary<string, long>>(defenseJson);
                        if (dDict != null) {
                            var dMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                                {"Traps","tr"},{"Abatis","ab"},{"Archer Towers","at"},{"Rolling Logs","rl"},{"Trebuchets","tre"}
                            };
                            var items = new List<string>();
                            foreach (var kvp in dDict) {
                                if (kvp.Value > 0) {
                                    string mName = dMap.TryGetValue(kvp.Key, out var mn) ? mn : kvp.Key.ToLower();
                                    items.Add($"{mName}: {FormatNum(kvp.Value)}");
                                }
                            }
                            defStr = string.Join(" ", items);
                        }
                    } catch {}

                    // 3. Links
                    string rawCode = reportId.StartsWith("s") || reportId.StartsWith("b") ? reportId.Substring(1) : reportId;
                    // rawCode is reportId with one leading 's' or 'b' removed, and p1 and p2 are
                    // its first two character pairs, or "00" when it is too short. For example,
                    // "b12345678" gives rawCode "12345678", p1 "12" and p2 "34".
                    string p1 = rawCode.Length >= 2 ? rawCode.Substring(0, 2) : "00";
                    string p2 = rawCode.Length >= 4 ? rawCode.Substring(2, 2) : "00";
                    // The date segment is today's UTC date at save time, not a date read from the
                    // report.
                    string tStr = DateTime.UtcNow.ToString("yyyyMMdd");
                    // The battle-log host is built from the lower-cased server name, and both the
                    // xml and viewer links point at the same log path.
                    string baseUrl = $"http://battle{serverName.ToLower()}.evony.com";
                    string xmlUrl = $"{baseUrl}/logfile/{tStr}/{p1}/{p2}/{rawCode}.xml";
                    string evonyUrl = $"{baseUrl}/default.html?logfile/{tStr}/{p1}/{p2}/{rawCode}.xml";
                    string dxCalcUrl = $"http://dxcalc.com/age1?load_xml=Load%20Report&amp;xml_url=" + xmlUrl;
                    // The local link uses the full reportId, prefix included, unlike the log-path
                    // links, which use rawCode.
                    string localApiUrl = $"http://reportdesk.example:8025/reports/{serverName.ToLower()}/{tStr}/{reportId}";

                    // 4. Fortified City Age Map
                    string ageName = "UNKNOWN";
                    try {
                        // coords must look like "x,y". The index is (y/200)*4 + x/200 with integer
                        // division, which splits the map into a grid four blocks wide of 200 units
                        // each. For example, "450,230" gives 1*4 + 2 = 6, which is "THURINGIA". A
                        // parse failure or an index outside 0–15 leaves "UNKNOWN".
                        string[] cp = coords.Split(',');
                        long x = long.Parse(cp[0]);
                        long y = long.Parse(cp[1]);
                        int ageIdx = (int)(((y / 200L) * 4L) + (x / 200L));
                        var ageMap = new Dictionary<int, string> {
                            {0,"FRIESLAND"},{1,"SAXONY"},{2,"NORTH MARCH"},{3,"BOHEMIA"},
                            {4,"LOWER LORRAINE"},{5,"FRANCONIA"},{6,"THURINGIA"},{7,"MORAVIA"},
                            {8,"UPPER LORRAINE"},{9,"SWABIA"},{10,"BAVARIA"},{11,"CARINTHIA"},
                            {12,"BURGUNDY"},{13,"LOMBARDY"},{14,"TUSCANY"},{15,"ROMAGNA"}
                        };
                        if (ageMap.ContainsKey(ageIdx)) ageName = ageMap[ageIdx];
                    } catch {}

                    // 5. Final Telegram Message Tree
                    string finalAlliance = string.IsNullOrWhiteSpace(alliance) ? "-" : alliance;
                    // Blank values get display fallbacks so the header line never shows empty
                    // brackets or names.
                    string finalCity = string.IsNullOrWhiteSpace(defCity) ? "City" : defCity;
                    string finalAtt = string.IsNullOrWhiteSpace(attName) ? "My Scout" : attName;

                    // The body is plain text with newline separators. Only the trailing link line,
                    // built further down, uses HTML anchors.
                    string alertMsg = $"Scout report from {finalAtt}\n";
                    alertMsg += $"{lord} [{finalAlliance}] {finalCity} ({coords}) [{ageName}]\n\n";
                    alertMsg += $"Loy: {loyalty} Pop: {FormatNum(population)}\n";
                    alertMsg += $"Res: {FormatNum(totalRes)} Burn: {FormatNum(totalBurn)}/hr\n\n";
                    alertMsg += $"Resources:\ng: {FormatNum(gold)} f: {FormatNum(food)} w: {FormatNum(wood)} s: {FormatNum(stone)} i: {FormatNum(iron)}\n\n";

                    // A section is added only when its string is non-empty, so a report with no
                    // positive troop or defense counts leaves that heading out entirely.
                    if (!string.IsNullOrEmpty(defStr)) alertMsg += $"Fortifications:\n{defStr}\n\n";
                    if (!string.IsNullOrEmpty(troopsStr)) alertMsg += $"Troops:\n{troopsStr}\n\n";

                    alertMsg += $"<a href=\"{evonyUrl}\">[evony]</a> <a href=\"{xmlUrl}\">[xml]</a> ";
                    alertMsg += $"<a href=\"{dxCalcUrl.Replace("&", "&amp;")}\">[dxCalc]</a> <a href=\"{localApiUrl}\">[local]</a>";

                    // 6. Deduplicate & Fire Telegram Alert
                    string throttleKey = $"WHALE_ALERT_{serverName}_{coords}";
                    // The throttle is per server and coordinate. A hit within 24 hours returns
                    // from the whole method, but the isFavorite update has already run, so the
                    // throttle mutes only the message and the dispatch log.
                    if (_wantedListThrottle.TryGetValue(throttleKey, out var lastSent))
                    {
                        if ((DateTime.UtcNow - lastSent).TotalHours < 24)
                        {
                            OnLog?.Invoke(LogLevel.Debug, $"[WHALE HUNTER] Muted Telegram alert for {coords} (Already broadcasted within 24h).", "ReportEngine", null);
                            return;
                        }
                    }

                    // The send time is recorded while _serverDbLock is held and before the post is
                    // tried, so a failed post still mutes this coordinate for 24 hours.
                    _wantedListThrottle[throttleKey] = DateTime.UtcNow;
                    // The post is fire-and-forget on the thread pool. Settings are loaded inside
                    // the task, a null key is sent as an empty string, and any failure, including
                    // a refused connection to the local endpoint, is swallowed.
                    _ = Task.Run(async () =>
                    {
                        try {
                            string key = SettingsManager.Load().NEATOKey ?? "";
                            string sJson = JsonSerializer.Serialize(new {
                                key = key,
                                server = serverName,
                                from = "alerts@reportdesk.example",
                                goodOldServiceName = "scoutreports",
                                data_message = alertMsg.Trim()
                            });
                            using var client = new HttpClient();
                            var cnt = new StringContent(sJson, System.Text.Encoding.UTF8, "application/json");
                            await client.PostAsync("http://localhost:8025/sendmessage", cnt);
                        } catch {}
                    });

                    // This is logged as soon as the task is queued, not after the post succeeds.
                    OnLog?.Invoke(LogLevel.Debug, $"[WHALE HUNTER] Target at [{serverName}] {coords} formatted and dispatched to Scout Webhook!", "ReportEngine", null);
                }
            }

            // FormatNum picks the largest suffix the value reaches and prints two decimals. For
            // example, 41,520,000 gives "41.52m", 5,000,000,000 gives "5.00b" and 999 gives "999".
            // Values below 1,000, including negatives, print as plain integers.
            string FormatNum(long n) {
                if (n >= 1e9) return (n / 1e9).ToString("0.00") + "b";
                if (n >= 1e6) return (n / 1e6).ToString("0.00") + "m";
                if (n >= 1e3) return (n / 1e3).ToString("0.00") + "k";
                return n.ToString();
            }
        }

        /// <summary>
        /// Upserts one battle report keyed by reportId, with no intel enrichment and no side
        /// effects. On conflict, attacker, defender, coords, attackerCity, attackerCoords and
        /// defenderCity keep their first values, and every column in the SET list, including
        /// battleTime, is overwritten.
        /// </summary>
        public void SaveParsedBattleReport(string serverName, string reportId, string attacker, string defender, string coords, int isVictory,
                                           string lootJson, string casualtiesJson,
                                           string attCity, string attCoords, string defCity, string battleType,
                                           string attHeroJson, string defHeroJson,
                                           string? attAlliance, string? defAlliance) 
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                            INSERT INTO BattleReports (
                                reportId, attacker, defender, coords, isVictory, lootJson, casualtiesJson, battleTime,
                                attackerCity, attackerCoords, defenderCity, battleType, attackerHeroJson, defenderHeroJson,
                                attackerAlliance, defenderAlliance
                            ) VALUES (
                                @id, @attacker, @defender, @coords, @isVictory, @loot, @casualties, CURRENT_TIMESTAMP,
                                @attCity, @attCoords, @defCity, @type, @attHero, @defHero,
                                @attAlly, @defAlly
                            )
                            ON CONFLICT(reportId) DO UPDATE SET 
                                isVictory = excluded.isVictory,
                                lootJson = excluded.lootJson,
                                casualtiesJson = excluded.casualtiesJson,
                                battleType = excluded.battleType,
                                attackerHeroJson = excluded.attackerHeroJson,
                                defenderHeroJson = excluded.defenderHeroJson,
                                attackerAlliance = excluded.attackerAlliance, 
                                defenderAlliance = excluded.defenderAlliance, 
                                battleTime = CURRENT_TIMESTAMP;";

                cmd.Parameters.AddWithValue("@id", reportId);
                cmd.Parameters.AddWithValue("@attacker", attacker);
                cmd.Parameters.AddWithValue("@defender", defender);
                cmd.Parameters.AddWithValue("@coords", coords);
                cmd.Parameters.AddWithValue("@isVictory", isVictory);
                cmd.Parameters.AddWithValue("@loot", lootJson);
                cmd.Parameters.AddWithValue("@casualties", casualtiesJson);
                cmd.Parameters.AddWithValue("@attCity", attCity);
                cmd.Parameters.AddWithValue("@attCoords", attCoords);
                cmd.Parameters.AddWithValue("@defCity", defCity);
                cmd.Parameters.AddWithValue("@type", battleType);
                cmd.Parameters.AddWithValue("@attHero", attHeroJson);
                cmd.Parameters.AddWithValue("@defHero", defHeroJson);
                // A null alliance is stored as SQL NULL. Because the upsert copies excluded
                // alliances without a condition, saving the report again with a null alliance
                // clears one that was stored earlier.
                cmd.Parameters.AddWithValue("@attAlly", attAlliance == null ? (object)DBNull.Value : attAlliance);
                cmd.Parameters.AddWithValue("@defAlly", defAlliance == null ? (object)DBNull.Value : defAlliance);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Picks BattleReports when reportType is "Battle" (any case) and ScoutReports for any
        /// other value, so the interpolated table name can only be one of those two. The flip maps
        /// 1 to 0 and anything else, NULL included, to 1.
        /// </summary>
        public bool ToggleReportFavorite(string serverName, string reportId, string reportType)
        {
            string table = reportType.Equals("Battle", StringComparison.OrdinalIgnoreCase) ? "BattleReports" : "ScoutReports";
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE {table} SET isFavorite = CASE WHEN isFavorite = 1 THEN 0 ELSE 1 END WHERE reportId = @id;";
                cmd.Parameters.AddWithValue("@id", reportId);
                cmd.ExecuteNonQuery();

                // The same command is reused with its @id parameter still bound, and the read runs
                // inside the same lock as the update, so it returns the value just written. When
                // no row matches, ExecuteScalar yields null and the method returns false.
                cmd.CommandText = $"SELECT isFavorite FROM {table} WHERE reportId = @id;";
                var result = cmd.ExecuteScalar();
                return result != null && Convert.ToInt32(result) == 1;
            }
        }

        /// <summary>
        /// Returns silently when the server name is blank or the payload has no data. Nothing is
        /// written and no heartbeat is sent in that case.
        /// </summary>
        public void ProcessMarketSync(TcpRequestPayload payload)
        {
            // v1.4.0.10: Securely recieve Top 10 arrays (80 records) from Client
            // Payload Format: { "action": "sync_market", "server": "US4", "data": [[...Food Buys...], [...Food Sells...], [...Wood Buys...], ...] }
            if (string.IsNullOrWhiteSpace(payload.Server) || !payload.Data.HasValue) return;

            // The data element is turned back into JSON text and parsed as a list of order lists.
            // Anything other than exactly eight lists, in the order booksMap gives, is dropped.
            // Malformed JSON makes JsonSerializer throw, and that exception reaches the caller
            // before any connection is opened.
            var rawBooks = JsonSerializer.Deserialize<List<List<MarketOrder>>>(payload.Data.Value.ToString() ?? "");
            if (rawBooks == null || rawBooks.Count != 8) return;

            // One timestamp is shared by every row of this sync, so all eight books from one call
            // form a single snapshot.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Bind resource and orders
            var booksMap = new[] {
                ("Food", "Buy"),  ("Food", "Sell"),
                ("Wood", "Buy"),  ("Wood", "Sell"),
                ("Stone", "Buy"), ("Stone", "Sell"),
                ("Iron", "Buy"),  ("Iron", "Sell")
            };

            string connStr = GetDynamicServerConnectionString(payload.Server, "Market");
            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                EnsureServerDatabaseInitialized(conn, payload.Server, "Market");

                // All rows of the snapshot commit together. An exception before Commit disposes
                // the transaction uncommitted, so no part of that sync is stored.
                using var trans = conn.BeginTransaction();

                using var cmd = new SqliteCommand(@"
                    INSERT INTO MarketOffers (Timestamp, Resource, OrderType, Rank, Price, Amount) 
                    VALUES (@Timestamp, @Resource, @OrderType, @Rank, @Price, @Amount)", conn, trans);

                for (int i = 0; i < 8; i++)
                {
                    var orders = rawBooks[i];
                    var resType = booksMap[i].Item1;
                    var orderType = booksMap[i].Item2;

                    // Coerce schema sanity: Buy -> OrderBy(Price) Descending. Sell -> OrderBy(Price) Ascending.
                    var rankedOrders = orderType == "Buy"
                        ? orders.OrderByDescending(o => o.Price).ToList()
                        : orders.OrderBy(o => o.Price).ToList();

                    // Ranks are assigned after re-sorting, whatever order the client sent, and are
                    // stored 1-based. OrderBy is stable, so equal prices keep their input order.
                    // For example, buy prices 1.2, 1.5 and 1.3 get ranks 3, 1 and 2.
                    for (int rank = 0; rank < rankedOrders.Count; rank++)
                    {
                        var o = rankedOrders[rank];

                        // A single command bound to the transaction is reused for every row, so
                        // its parameters must be cleared before each row is rebound.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Timestamp", ts);
                        cmd.Parameters.AddWithValue("@Resource", resType);
                        cmd.Parameters.AddWithValue("@OrderType", orderType);
                        cmd.Parameters.AddWithValue("@Rank", rank + 1); // 1-indexed rank
                        cmd.Parameters.AddWithValue("@Price", o.Price);
                        cmd.Parameters.AddWithValue("@Amount", o.Amount);

                        cmd.ExecuteNonQuery();
                    }
                }

                trans.Commit();

                // v1.5.8.2: HEARTBEAT SHARDING ENGINE
                // Securely pulse the server heartbeat configuration to trigger listen.exe synchronization.
                try
                {
                    // The heartbeat runs after the commit and against the config database (empty
                    // kind). A failure there is only logged at Error and does not undo the market
                    // rows. INSERT OR IGNORE guarantees that row 1 exists, so the UPDATE always
                    // finds its target.
                    string metaConnStr = GetDynamicServerConnectionString(payload.Server, "");
                    using var hConn = new SqliteConnection(metaConnStr);
                    hConn.Open();
                    using var hCmd = hConn.CreateCommand();
                    hCmd.CommandText = @"
                        INSERT OR IGNORE INTO ServerConfig (Id) VALUES (1);
                        UPDATE ServerConfig SET UpdatedAt = CURRENT_TIMESTAMP WHERE Id = 1;";
                    hCmd.ExecuteNonQuery();
                    OnLog?.Invoke(LogLevel.Debug, $"[Heartbeat] Pulsed {payload.Server} config shard.", "Database", null);
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke(LogLevel.Error, $"[Heartbeat Error] {payload.Server}: {ex.Message}", "Database", ex);
                }
            }
        }

        /// <summary>
        /// Returns only rank-1 rows, meaning the highest buy or the lowest sell price of each
        /// snapshot, for one resource and side, oldest first. The cutoff is now minus hoursBack
        /// hours in Unix seconds; with the default of 24 that is now minus 86,400 seconds.
        /// </summary>
        public List<MarketOrderHistory> GetMarketHistory(string serverName, string resource, string orderType, int hoursBack = 24)
        {
            var list = new List<MarketOrderHistory>();
            long cutoffEpoch = DateTimeOffset.UtcNow.AddHours(-hoursBack).ToUnixTimeSeconds();
            string connStr = GetDynamicServerConnectionString(serverName, "Market");

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = new SqliteCommand(@"
                SELECT Timestamp, Price, Amount 
                FROM MarketOffers 
                WHERE Resource = @Resource 
                  AND OrderType = @OrderType 
                  AND Rank = 1 
                  AND Timestamp >= @Cutoff
                ORDER BY Timestamp ASC", conn);

                cmd.Parameters.AddWithValue("@Resource", resource);
                cmd.Parameters.AddWithValue("@OrderType", orderType);
                cmd.Parameters.AddWithValue("@Cutoff", cutoffEpoch);

                // Only SqliteException is caught, for instance when the table is missing because
                // this method never runs the schema check. An empty list is returned in that case,
                // and any other exception propagates.
                try
                {
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // The Amount column is exposed as Volume on the history record.
                        list.Add(new MarketOrderHistory
                        {
                            Timestamp = r.GetInt64(0),
                            Price = r.GetDouble(1),
                            Volume = r.GetInt64(2)
                        });
                    }
                }
                catch (SqliteException) { /* Table may not exist yet */ }
            }

            return list;
        }

    }
}
