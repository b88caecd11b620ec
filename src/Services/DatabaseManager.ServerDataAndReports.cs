using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Linq;
using MibeFen.Models;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        public void UpdateAccountField(string server, string email, string fieldName, object value)
        {
            // Security: Only allow specific columns to be updated via this controlled pathway
            var allowedColumns = new[] { "KeepAlive", "Proxy", "Autopilot", "SortOrder", "Notes" };
            if (!allowedColumns.Contains(fieldName)) return;

            // This uses the shared _connection under _dbLock, not a per-server database file.
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    // fieldName is spliced into the SQL text, so it must first pass the exact,
                    // case-sensitive list check above; any other name returns without doing
                    // anything. Server and email match case-insensitively, and every matching row
                    // is updated.
                    cmd.CommandText = $"UPDATE Accounts SET {fieldName} = $val WHERE LOWER(server) = LOWER($srv) AND LOWER(email) = LOWER($eml);";
                    // A null value is written as SQL NULL.
                    cmd.Parameters.AddWithValue("$val", value ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$srv", server);
                    cmd.Parameters.AddWithValue("$eml", email);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void DeleteServerAccount(string serverName, string email)
        {
            // Blank server or email arguments do nothing.
            if (string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(email)) return;

            string connStr = GetDynamicServerConnectionString(serverName);

            lock (_serverDbLock)
            {
                using (var conn = new SqliteConnection(connStr))
                {
                    conn.Open();
                    // Initializing the schema first lets the DELETE run on a database that has
                    // never been written to.
                    EnsureServerDatabaseInitialized(conn, serverName);

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM AccountInfo WHERE LOWER(email) = LOWER(@email);";
                        cmd.Parameters.AddWithValue("@email", email);

                        int rows = cmd.ExecuteNonQuery();
                        // The warning is logged only when a row was actually removed.
                        if (rows > 0)
                        {
                            FileLogger.Log(LogLevel.Warning, $"[API] Wiped {email} from {serverName} tactical roster.", nameof(DatabaseManager), null);
                        }
                    }
                }
            }
        }

        public DataTable GetServerDataTable(string server, string table)
        {
            string targetDb = "";
            // Map, market and report tables live in their own per-server databases. Any other
            // name, including AccountInfo and Cities, goes to the default server database.
            if (table.Equals("MapData", StringComparison.OrdinalIgnoreCase) || table.Equals("PrestigeMonitor", StringComparison.OrdinalIgnoreCase) || table.Equals("ServerHeroes", StringComparison.OrdinalIgnoreCase))
                targetDb = "Map";
            else if (table.Equals("MarketOffers", StringComparison.OrdinalIgnoreCase))
                targetDb = "Market";
            // "Unprocessed" also catches suffixed staging tables
            else if (table.StartsWith("ScoutReports") || table.StartsWith("BattleReports") || table.StartsWith("Unprocessed"))
                targetDb = "Reports";

            // Grab the absolute correct routed connection string!
            string dynamicConnectionString = GetDynamicServerConnectionString(server, targetDb);
            DataTable dt = new DataTable();

            // Any failure is logged, and the empty or partly loaded table is still returned, so
            // callers never see an exception from this method.
            try
            {
                using (var conn = new SqliteConnection(dynamicConnectionString))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();

                    // Granular UI Formatting
                    if (table.Equals("AccountInfo", StringComparison.OrdinalIgnoreCase))
                    {
                        // The screens read these bracketed aliases. The AllianceMembers conversion
                        // below also looks up "Last Seen By Bot" and "Last Login" by alias, so
                        // renaming them breaks that step.
                        cmd.CommandText = @"
                            SELECT 
                                lordName AS [Lord Name], title AS [Title], alliance AS [Alliance], faceUrl AS [FaceUrl],
                                keepAlive AS [Keep Alive],
                                cityCount AS [Cities], prestige AS [Prestige], totalHeroLvls AS [Hero Lvls], 
                                totalUnappliedHeroLvls AS [Unapplied Lvls], onWarLvls AS [On War Lvls], 
                                totalBurn AS [Total Burn], totalRes AS [Total Res], coins AS [Coins],
                                nations AS [Nations], advPort AS [Adv Ports], randomPort AS [Rand Ports],
                                warPort AS [War Ports], artOfWar AS [Art of War], excal AS [Excalibur],
                                wealth AS [Wealth], ardeeHero AS [Ardee], crystalHero AS [Crystal],
                                marsHero AS [Mars], stone AS [Stone], holyWater AS [Holy Water], amplifier AS [Amplifier],
                                brokenGates AS [Broken Gates], endurance AS [Endurance], fleetFeet AS [Fleet Feet],
                                horde AS [Horde], lost AS [Lost], poison AS [Poison], email AS [Email],
                                password AS [Password], lastUpdate AS [Last Updated]
                            FROM AccountInfo ORDER BY prestige DESC;";
                    }
                    else if (table.Equals("Cities", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = @"
                            SELECT 
                                name AS [City Name], owner AS [Lord Name], coords AS [Coordinates], 
                                state AS [State], goals AS [Goals], script AS [Script], 
                                prestige AS [Prestige], food AS [Food], wood AS [Wood], 
                                stone AS [Stone], iron AS [Iron], gold AS [Gold], burn AS [Burn],
                                abs AS [Abatis], tra AS [Traps], at AS [Arch. Tower], rl AS [Logs], tre AS [Treb],
                                wo AS [Worker], w AS [Warrior], s AS [Scout], p AS [Pike], sw AS [Sword], 
                                a AS [Archer], c AS [Cav], cata AS [Cataphract], t AS [Transporter], 
                                b AS [Ballista], r AS [Ram], cp AS [Catapult], fieldId AS [Field ID],
                                timeSlot AS [Time Slot], lastUpdate AS [Last Updated]
                            FROM Cities ORDER BY prestige DESC;";
                    }
                    else if (table.Equals("Heroes", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = @"
                            SELECT 
                                heroName AS [Hero Name], cityName AS [City], owner AS [Lord Name],
                                alliance AS [Alliance], heroId AS [Hero ID], cityFieldId AS [City Field ID],
                                lvl AS [Level], ulvl AS [Unapplied], pol AS [Politics], att AS [Attack], 
                                intel AS [Intelligence], won AS [Wonder], aow AS [Art of War], exc AS [Excalibur],
                                lastUpdate AS [Last Updated]
                            FROM Heroes ORDER BY lvl DESC;";
                    }
                    else if (table.Equals("AllianceMembers", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = @"
                            SELECT 
                                CASE WHEN isLocal = 1 THEN '✅' ELSE '' END AS [Local],
                                allianceName AS [Alliance],  -- ADDED FOR FILTERING
                                lordName AS [Lord], 
                                position AS [Rank], 
                                prestige AS [Prestige], 
                                honor AS [Honor], 
                                population AS [Pop], 
                                cities AS [Cities],
                                lastLogin AS [Last Login], 
                                notes AS [Notes],
                                updatedAt AS [Last Seen By Bot]
                            FROM AllianceMembers 
                            ORDER BY isLocal DESC, prestige DESC;";
                    }
                    else if (table.Equals("ScoutReports", StringComparison.OrdinalIgnoreCase))
                    {
                        // Last column is the report ID
                        cmd.CommandText = @"
                            SELECT 
                                CASE WHEN isFavorite = 1 THEN '⭐' ELSE '' END AS [Fav],
                                targetLord AS [Lord], defenderCity AS [City], coords AS [Coords],
                                loyalty AS [Loyalty], population AS [Pop],
                                gold AS [Gold], food AS [Food], wood AS [Wood], stone AS [Stone], iron AS [Iron],
                                scoutTime AS [Scanned], reportId AS [ID]
                            FROM ScoutReports 
                            ORDER BY isFavorite DESC, scoutTime DESC LIMIT 1000;";
                    }
                    else if (table.Equals("BattleReports", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = @"
                            SELECT 
                                CASE WHEN isFavorite = 1 THEN '⭐' ELSE '' END AS [Fav],
                                CASE WHEN isVictory = 1 THEN '✅ WIN' ELSE '❌ LOSS' END AS [Result],
                                battleType AS [Type],
                                attacker AS [Attacker], defender AS [Defender], coords AS [Coords],
                                battleTime AS [Time], reportId AS [ID]
                            FROM BattleReports 
                            ORDER BY isFavorite DESC, battleTime DESC LIMIT 1000;";
                    }
                    else if (table.Equals("MapData", StringComparison.OrdinalIgnoreCase))
                    {
                            // Maps the 12 known fieldTypes to their standard Evony world map names, 
                            // while explicitly showing City (11) and Castle (7-9) names instead.
                            cmd.CommandText = @"
                            SELECT 
                                m.fieldId AS [FieldId],
                                m.fieldType AS [FieldType],
                                m.x AS [X], 
                                m.y AS [Y],
                                CASE m.fieldType
                                    WHEN 1 THEN 'Forest (lvl ' || m.fieldLevel || ')'
                                    WHEN 2 THEN 'Desert (lvl ' || m.fieldLevel || ')'
                                    WHEN 3 THEN 'Hill (lvl ' || m.fieldLevel || ')'
                                    WHEN 4 THEN 'Swamp (lvl ' || m.fieldLevel || ')'
                                    WHEN 5 THEN 'Grassland (lvl ' || m.fieldLevel || ')'
                                    WHEN 6 THEN 'Lake (lvl ' || m.fieldLevel || ')'
                                    WHEN 7 THEN 'Enemy: ' || m.cityName || ' (lvl ' || m.fieldLevel || ')'
                                    WHEN 8 THEN 'Friendly: ' || m.cityName || ' (lvl ' || m.fieldLevel || ')'
                                    WHEN 9 THEN 'Neutral: ' || m.cityName || ' (lvl ' || m.fieldLevel || ')'
                                    WHEN 10 THEN 'Flat (lvl ' || m.fieldLevel || ')'
                                    WHEN 11 THEN m.cityName
                                    WHEN 12 THEN 'NPC (lvl ' || m.fieldLevel || ')'
                                    ELSE 'Unknown'
                                END AS [Location Name],
                                m.owner AS [Lord Name],
                                m.alliance AS [Alliance],
                                m.prestige AS [Prestige],
                                m.lastSeen AS [Last Scanned],
                                m.lastActivityDate AS [Last Active]
                            FROM MapData m
                            ORDER BY m.lastSeen DESC LIMIT 5000;";
                    }
                    else if (table.Equals("ServerHeroes", StringComparison.OrdinalIgnoreCase))
                        {
                            // Combined Server Heroes + Map + Diplomacy for the Colossus Viewer!
                            cmd.CommandText = @"
                            SELECT 
                                h.Rank AS [Rank], 
                                h.HeroName AS [Hero Name], 
                                h.OwnerName AS [Lord Name], 
                                CASE 
                                    WHEN m.alliance IS NULL OR m.alliance = '' OR m.alliance = '--' OR m.alliance = '-UNALLIED-' THEN ''
                                    ELSE m.alliance 
                                END AS [Alliance],
                                COALESCE(d.Relation, 'None') AS [Diplomacy],
                                h.Level AS [Level], 
                                h.Pol AS [Politics], 
                                h.Atk AS [Attack], 
                                h.Intel AS [Intelligence],
                                h.ScanDate AS [Scan Date]
                            FROM ServerHeroes h
                            LEFT JOIN (
                                SELECT owner, alliance 
                                FROM MapData 
                                WHERE owner IS NOT NULL AND owner != '' 
                                GROUP BY owner COLLATE NOCASE
                            ) m ON h.OwnerName = m.owner COLLATE NOCASE
                            LEFT JOIN Diplomacy d ON m.alliance = d.AllianceName COLLATE NOCASE
                            WHERE h.ScanDate = (SELECT MAX(ScanDate) FROM ServerHeroes)
                            ORDER BY h.Rank ASC;";
                        }
                    else
                    {
                        // Closing brackets are doubled so the name stays a single quoted
                        // identifier. For example, a]b becomes [a]]b].
                        cmd.CommandText = $"SELECT * FROM [{table.Replace("]", "]]")}]"; // Fallback for UnprocessedReports, etc.
                    }

                    using (var reader = cmd.ExecuteReader()) { dt.Load(reader); }

                    // Time-zone conversion for Alliance UI datetimes
                    if (table.Equals("AllianceMembers", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row["Last Seen By Bot"] != DBNull.Value)
                            {
                                DateTime dtLocal = Convert.ToDateTime(row["Last Seen By Bot"]);
                                // Stored values are UTC. SpecifyKind marks them as UTC so
                                // ToLocalTime shifts them for display; NULL cells are left as they
                                // are.
                                row["Last Seen By Bot"] = DateTime.SpecifyKind(dtLocal, DateTimeKind.Utc).ToLocalTime();
                            }

                            if (row["Last Login"] != DBNull.Value)
                            {
                                DateTime dtLocal = Convert.ToDateTime(row["Last Login"]);
                                row["Last Login"] = DateTime.SpecifyKind(dtLocal, DateTimeKind.Utc).ToLocalTime();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogLevel.Error, $"DB View Error on {server} [{table}]: {ex.Message}", nameof(DatabaseManager), ex);
            }

            return dt;
        }

        // 1. Get a specific player's full AccountInfo stats
        public Dictionary<string, object> GetAccountInfoRecord(string serverName, string email)
        {
            string connStr = GetDynamicServerConnectionString(serverName);
            // The file check comes before opening, because opening a SqliteConnection on a missing
            // path creates an empty file. A missing database gives null rather than a new file.
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return null;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM AccountInfo WHERE LOWER(email) = LOWER(@email) LIMIT 1;";
                        cmd.Parameters.AddWithValue("@email", email);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Keys follow the column names and are matched case-insensitively.
                                // DBNull becomes null, and only the first matching email is
                                // returned.
                                var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    record[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                }
                                return record;
                            }
                        }
                    }
                }
            }
            return null;
        }

        // 2. Get all cities and troops for a specific player
        public List<Dictionary<string, object>> GetCitiesForLord(string serverName, string lordName)
        {
            var cities = new List<Dictionary<string, object>>();
            // A blank lord name or a missing database file gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(lordName)) return cities;

            string connStr = GetDynamicServerConnectionString(serverName);
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return cities;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Securely scoped to the active player's owner name
                        cmd.CommandText = "SELECT * FROM Cities WHERE LOWER(owner) = LOWER(@lord) ORDER BY prestige DESC;";
                        cmd.Parameters.AddWithValue("@lord", lordName);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    record[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                }
                                cities.Add(record);
                            }
                        }
                    }
                }
            }
            return cities;
        }

        /// <summary>
        /// Any failure, including a missing table or an unparsable timestamp, gives null. Only the
        /// row with Id 1 is read.
        /// </summary>
        public DateTime? GetServerHeartbeat(string server)
        {
            using (var conn = new SqliteConnection(GetDynamicServerConnectionString(server)))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT UpdatedAt FROM ServerConfig WHERE Id = 1;";
                        var result = cmd.ExecuteScalar();

                        if (result != null && result != DBNull.Value)
                        {
                            // CRITICAL: Parse as UTC (DB) then convert to Local time for the UI
                            DateTime dbTime = DateTime.SpecifyKind(
                                DateTime.Parse(result.ToString()),
                                DateTimeKind.Utc
                            );
                            return dbTime.ToLocalTime();
                        }
                    }
                }
                catch { return null; }
            }
            return null;
        }

        public void SaveRawReports(string serverName, string email, string rawLog)
        {
            // A null, empty or whitespace-only log is ignored before any database is opened.
            if (string.IsNullOrWhiteSpace(rawLog)) return;
            // Route reports to the Reports database asset
            string connectionString = GetDynamicServerConnectionString(serverName, "Reports");

            lock (_serverDbLock) // Thread-safety for massive parallel batching
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    // PARANOIA CHECK: Ensure the database and table exist before we try to write!
                    EnsureServerDatabaseInitialized(conn, serverName, "Reports");

                    // Split the string into individual report lines
                    var lines = rawLog.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                    // Every line of this call is committed together. If an exception escapes
                    // before Commit, disposing the transaction discards all of this call's
                    // inserts.
                    using (var transaction = conn.BeginTransaction())
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // Insert ONLY if the exact HTML doesn't already exist in the database
                        cmd.CommandText = @"
                            INSERT INTO UnprocessedReports (botEmail, rawHtml, reportType) 
                            SELECT @email, @html, @type
                            WHERE NOT EXISTS (
                                SELECT 1 FROM UnprocessedReports WHERE rawHtml = @html
                            );";
                        // The parameters are declared once and only their values change per line,
                        // so all inserts share one command inside the transaction.
                        cmd.Parameters.Add("@email", SqliteType.Text);
                        cmd.Parameters.Add("@html", SqliteType.Text);
                        cmd.Parameters.Add("@type", SqliteType.Text);

                        int insertedCount = 0;
                        foreach (var line in lines)
                        {
                            string type = "Unknown";

                            // Categorize the report for the UI
                            if (line.IndexOf("ATT Scout Reports", StringComparison.OrdinalIgnoreCase) >= 0) type = "Scout";
                            else if (line.IndexOf("BACK Scout Reports", StringComparison.OrdinalIgnoreCase) >= 0) type = "ScoutDefend";
                            else if (line.IndexOf("DEFENSE", StringComparison.OrdinalIgnoreCase) >= 0) type = "Defense";
                            else if (line.IndexOf("ALLIANCE:", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("ATTACKED", StringComparison.OrdinalIgnoreCase) >= 0) type = "Defense";
                            else if (line.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("Plunder", StringComparison.OrdinalIgnoreCase) >= 0) type = "Attack";
                            else if (line.IndexOf("MAINTENANCE: Evony Server", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                type = "Maintenance";

                                // --- SEND MAINTENANCE NOTIFICATION ---
                                System.Threading.Tasks.Task.Run(async () =>
                                {
                                    try
                                    {
                                        var settings = SettingsManager.Load();
                                        string neatKeyToUse = settings.NEATOKey ?? "";

                                        // Tags are stripped so the notice carries only the visible
                                        // text.
                                        string cleanedMessage = System.Text.RegularExpressions.Regex.Replace(line, @"<[^>]+>", "").Trim() ?? "";

                                        var payload = System.Text.Json.JsonSerializer.Serialize(new
                                        {
                                            neatBotKey = neatKeyToUse, // DYNAMIC: Pulled from Settings!
                                            server = serverName,
                                            account = "botfather@botfather.local",
                                            category = "world",
                                            message = cleanedMessage
                                        });

                                        using (var client = new System.Net.Http.HttpClient())
                                        {
                                            var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                                            // Fires at the Windsock API in the background
                                            await client.PostAsync("http://localhost:8025/sendmessage", content);
                                        }
                                    }
                                    catch { /* Silently ignore if Windsock is offline! */ }
                                });
                                // -------------------------------------

                                // --- SMART ENGINE AWARENESS ---
                                // Use Regex to snatch the end date that precedes ", which is due"
                                var match = System.Text.RegularExpressions.Regex.Match(line, @"on\s+(.*?),\s+which is due", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (match.Success)
                                {
                                    try
                                    {
                                        // Clean the timezone string so .NET neatly handles the parsing
                                        string rawDate = match.Groups[1].Value.Replace(" CDT", "").Replace(" EST", "").Replace(" CST", "").Replace(" PST", "").Replace(" EDT", "").Replace(" PDT", "").Trim();

                                        if (DateTime.TryParse(rawDate, out DateTime endTime))
                                        {
                                            // Save as unambiguous UTC Unix Milliseconds
                                            long endTimeMs = new DateTimeOffset(endTime).ToUnixTimeMilliseconds();

                                            if (UpdateServerMaintenanceTime(serverName, endTimeMs))
                                            {
                                                OnLog?.Invoke(LogLevel.Info, $"[System] [Maintenance] New absolute DB time set for {serverName}: {endTime}", "DB", null);
                                            }
                                        }
                                    }
                                    catch { /* Silently ignore if parsing fails */ }
                                }
                                // -----------------------------
                            }

                            // Lines that match no category are never queued.
                            if (type == "Unknown")
                            {
                                continue;
                            }

                            cmd.Parameters["@email"].Value = email;
                            cmd.Parameters["@html"].Value = line;
                            cmd.Parameters["@type"].Value = type;
                            insertedCount += cmd.ExecuteNonQuery();
                        }

                            if (insertedCount > 0)
                            {
                                OnLog?.Invoke(LogLevel.Debug, $"[Reports Engine] Queued {insertedCount} new reports from {email}.", "Database", null);
                            }

                            transaction.Commit();
                    }
                }
            }
        }

        public DataTable GetUnprocessedReports(string serverName, int limit = 20)
        {
            DataTable dt = new DataTable();
            // Route reports to the Reports database asset
            string connectionString = GetDynamicServerConnectionString(serverName, "Reports");

            lock (_serverDbLock) // Thread-safety for massive parallel batching
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    // PARANOIA CHECK: Ensure the database and table exist before we try to read!
                    EnsureServerDatabaseInitialized(conn, serverName, "Reports");
                    using (var cmd = conn.CreateCommand())
                    {
                        // Reports come oldest first by timestamp. A negative limit means no upper
                        // bound in SQLite.
                        cmd.CommandText = "SELECT Id, rawHtml, reportType, botEmail FROM UnprocessedReports ORDER BY timestamp ASC LIMIT @limit;";
                        cmd.Parameters.AddWithValue("@limit", limit);
                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }
                }
            }
            return dt;
        }

        public void DeleteUnprocessedReport(string serverName, long id)
        {
            // Route reports to the Reports database asset
            string connectionString = GetDynamicServerConnectionString(serverName, "Reports");
            lock (_serverDbLock) // Thread-safety for massive parallel batching
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // An ID with no matching row is a no-op.
                        cmd.CommandText = "DELETE FROM UnprocessedReports WHERE Id = @id;";
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public DataRow GetScoutReport(string serverName, string reportId)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return null;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM ScoutReports WHERE reportId = @id;";
                        cmd.Parameters.AddWithValue("@id", reportId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            DataTable dt = new DataTable();
                            dt.Load(reader);
                            // The returned row stays attached to its DataTable after the reader is
                            // disposed. Null means the file is missing or no report matches the
                            // ID.
                            if (dt.Rows.Count > 0) return dt.Rows[0];
                        }
                    }
                }
            }
            return null;
        }

        public System.Collections.Generic.List<int> GetScoutTargetFieldIds(string serverName, int? maxLoyalty = null)
        {
            System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return ids;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // "1=1" lets the optional loyalty filter be appended with AND. Without
                        // maxLoyalty every scouted field is returned. IDs come newest first and
                        // may repeat, and NULL fieldIds are skipped.
                        string sql = "SELECT fieldId FROM ScoutReports WHERE 1=1";
                        if (maxLoyalty.HasValue)
                        {
                            sql += " AND loyalty <= @maxLoyalty";
                            cmd.Parameters.AddWithValue("@maxLoyalty", maxLoyalty.Value);
                        }
                        sql += " ORDER BY scoutTime DESC;";

                        cmd.CommandText = sql;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0)) ids.Add(Convert.ToInt32(reader[0]));
                            }
                        }
                    }
                }
            }
            return ids;
        }

        public System.Collections.Generic.List<int> GetFailedScoutFieldIds(string serverName)
        {
            System.Collections.Generic.List<int> failedIds = new System.Collections.Generic.List<int>();
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return failedIds;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // DISTINCT removes repeated coordinate strings before the conversion, so
                        // each stored pair contributes one ID.
                        cmd.CommandText = "SELECT DISTINCT coords FROM FailedScouts WHERE coords IS NOT NULL AND coords != '';";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // coords are stored as "x,y"
                                string coordsStr = reader.GetString(0);
                                var parts = coordsStr.Split(',');
                                // int.TryParse tolerates surrounding spaces, so "12, 3" is
                                // accepted. Malformed pairs are skipped. For example, coords
                                // "12,3" give 3 * 800 + 12 = 2412.
                                if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y))
                                {
                                    // Field ID = y * 800 + x
                                    failedIds.Add(y * 800 + x);
                                }
                            }
                        }
                    }
                }
            }
            return failedIds;
        }

        public DataRow GetBattleReport(string serverName, string reportId)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Reports");
            if (!System.IO.File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connStr).DataSource)) return null;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM BattleReports WHERE reportId = @id;";
                        cmd.Parameters.AddWithValue("@id", reportId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            DataTable dt = new DataTable();
                            dt.Load(reader);
                            // The returned row stays attached to its DataTable. Null means the
                            // file is missing or no battle report matches the ID.
                            if (dt.Rows.Count > 0) return dt.Rows[0];
                        }
                    }
                }
            }
            return null;
        }
    }
}
