using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using MibeFen.Models;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        // --- RELATIONAL MASTER COMMAND QUEUE METHODS ---

        public void QueueCommand(string serverName, string targetScope, string action, string payload, string jobId = null)
        {
            // Route command write to the target server's private isolated DB
            string dynamicConnString = GetDynamicServerConnectionString(serverName);

            // A blank jobId is replaced with a 32-character hex GUID without hyphens. A supplied
            // jobId is stored unchanged.
            if (string.IsNullOrWhiteSpace(jobId))
                jobId = System.Guid.NewGuid().ToString("N");

            // One lock covers writes to every server's file within this process.
            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
                {
                    conn.Open();
                    EnsureServerDatabaseInitialized(conn, serverName);

                    using (var cmd = conn.CreateCommand())
                    {
                        // CreatedAt is not set here. FetchNextCommand skips rows whose CreatedAt
                        // is more than 15 minutes old, so the table has to fill it in. New rows
                        // start as Pending, the state FetchNextCommand picks up.
                        cmd.CommandText = @"
                            INSERT INTO CommandQueue (JobId, TargetScope, Action, Payload, Status) 
                            VALUES (@jobId, @scope, @action, @payload, 'Pending');";
                        cmd.Parameters.AddWithValue("@jobId", jobId);
                        // Scope and action are stored upper-case because FetchNextCommand matches
                        // literal upper-case values such as ANY, ALL and the LORD: prefix. A null
                        // scope or action throws here.
                        cmd.Parameters.AddWithValue("@scope", targetScope.ToUpperInvariant());
                        cmd.Parameters.AddWithValue("@action", action.ToUpperInvariant());
                        cmd.Parameters.AddWithValue("@payload", payload);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the single best match for this bot, or null when none qualifies, and claims it
        /// in the same call.
        /// </summary>
        public BotCommand FetchNextCommand(string serverName, string email, string safeLord, string safeAlliance)
        {
            string dynamicConnString = GetDynamicServerConnectionString(serverName);
            BotCommand nextCommand = null;

            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, serverName);

                // The select and the status update commit together, so a returned row is already
                // marked as taken when the connection closes. When nothing matches, the empty
                // transaction just commits.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // A row qualifies only while it is Pending or Broadcasting and within 15
                        // minutes of CreatedAt. Older rows are never returned but stay in the
                        // table until purged. Matches are ranked by how specific the target is:
                        // LORD plus CITY scopes rank 0, other LORD scopes 1, everything else 2.
                        // Within a rank the oldest row wins.
                        cmd.CommandText = @"
                                SELECT Id, JobId, Action, Payload, TargetScope 
                                FROM CommandQueue 
                                WHERE Status IN ('Pending', 'Broadcasting') 
                                  AND CreatedAt >= datetime('now', '-15 minute')
                                  AND (
                                      TargetScope = 'ANY'
                                   OR TargetScope = 'EMAIL:' || @email
                                   OR TargetScope = 'LORD:' || @lord
                                   OR TargetScope = 'ALLIANCE:' || @alliance
                                   OR TargetScope LIKE 'LORD:' || @lord || ',CITY:%' 
                                   OR (TargetScope = 'ALL' AND IFNULL(DispatchedTo, '') NOT LIKE '%|' || @lord || '|%')
                                  )
                                ORDER BY 
                                    CASE WHEN TargetScope LIKE 'LORD:%CITY:%' THEN 0 
                                         WHEN TargetScope LIKE 'LORD:%' THEN 1
                                         ELSE 2 END ASC, 
                                    CreatedAt ASC 
                                LIMIT 1;";

                        // email must not be null. It is lower-cased before being compared with the
                        // EMAIL scope.
                        cmd.Parameters.AddWithValue("@email", email.ToLowerInvariant());
                        cmd.Parameters.AddWithValue("@lord", safeLord);
                        cmd.Parameters.AddWithValue("@alliance", safeAlliance);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                nextCommand = new BotCommand
                                {
                                    Id = reader.GetInt64(0),
                                    JobId = reader.GetString(1),
                                    Action = reader.GetString(2),
                                    Payload = reader.GetString(3),
                                    TargetScope = reader.GetString(4)
                                };
                            }
                        }

                        if (nextCommand != null)
                        {
                            // An ALL command stays Broadcasting so every lord can fetch it once.
                            // Each fetching lord's name is appended between pipes, so Alice then
                            // Bob gives "|Alice||Bob|". The surrounding pipes stop "Bob" from
                            // matching inside "|Bobby|". Any other scope moves to Executing and
                            // drops out of the filter, so only one client receives it.
                            if (nextCommand.TargetScope.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                            {
                                cmd.CommandText = @"
                                        UPDATE CommandQueue 
                                        SET Status = 'Broadcasting', 
                                            DispatchedTo = IFNULL(DispatchedTo, '') || '|' || @lord || '|', 
                                            UpdatedAt = CURRENT_TIMESTAMP 
                                        WHERE Id = @id;";
                            }
                            else
                            {
                                cmd.CommandText = @"
                                        UPDATE CommandQueue 
                                        SET Status = 'Executing', UpdatedAt = CURRENT_TIMESTAMP 
                                        WHERE Id = @id;";
                            }

                            // The same command object is reused, so the select's parameters are
                            // cleared before the update's are bound. @lord is only referenced by
                            // the ALL update.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@id", nextCommand.Id);
                            cmd.Parameters.AddWithValue("@lord", safeLord);
                            cmd.ExecuteNonQuery();
                        }

                        tx.Commit();
                    }
                }
            }
            return nextCommand;
        }

        public void SaveAllianceConfig(string server, AllianceConfig config)
        {
            // Save to the server-specific DB that GetAllianceConfigs reads from
            string dynamicConnString = GetDynamicServerConnectionString(server);
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, server);
                using (var cmd = conn.CreateCommand())
                {
                    // ON CONFLICT(AllianceName) requires a unique constraint on AllianceName.
                    // UpdatedAt is set only when an existing row is updated.
                    cmd.CommandText = @"
                INSERT INTO AllianceConfig (
                    AllianceName, AllianceBoss, AllianceChatWebhook, DefenseReportWebhook
                )
                VALUES ($name, $boss, $ac, $def)
                ON CONFLICT(AllianceName) DO UPDATE SET
                    AllianceBoss = excluded.AllianceBoss,
                    AllianceChatWebhook = excluded.AllianceChatWebhook,
                    DefenseReportWebhook = excluded.DefenseReportWebhook,
                    UpdatedAt = CURRENT_TIMESTAMP;";
                    cmd.Parameters.AddWithValue("$name", config.AllianceName);
                    // Blank or whitespace-only values are stored as NULL, which GetAllianceConfigs
                    // reads back as "".
                    cmd.Parameters.AddWithValue("$boss", string.IsNullOrWhiteSpace(config.AllianceBoss) ? (object)DBNull.Value : config.AllianceBoss);
                    cmd.Parameters.AddWithValue("$ac", string.IsNullOrWhiteSpace(config.AllianceChatWebhook) ? (object)DBNull.Value : config.AllianceChatWebhook);
                    cmd.Parameters.AddWithValue("$def", string.IsNullOrWhiteSpace(config.DefenseReportWebhook) ? (object)DBNull.Value : config.DefenseReportWebhook);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void SaveServerConfig(string server, ServerConfig config)
        {
            // Save to the same server-specific .db file that GetServerConfig reads from
            string dynamicConnString = GetDynamicServerConnectionString(server);
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, server);

                // The INSERT names ScoutSheetUrl, TelegramToken and DefenseReportWebhook, so on
                // older files these columns must be added before it runs.
                EnsureOmniNetColumnsExist(conn);

                using (var cmd = conn.CreateCommand())
                {
                    // There is only ever row Id 1. The upsert leaves LastMaintenanceTime
                    // untouched, so saving settings keeps the recorded maintenance time.
                    cmd.CommandText = @"
                INSERT INTO ServerConfig (
                    Id, ServerBoss, WorldChatWebhook, ScoutReportWebhook, 
                    DefenseReportWebhook, ScoutSheetUrl, TelegramToken
                )
                VALUES (1, $boss, $wc, $scout, $def, $sheet, $token)
                ON CONFLICT(Id) DO UPDATE SET
                    ServerBoss = excluded.ServerBoss,
                    WorldChatWebhook = excluded.WorldChatWebhook,
                    ScoutReportWebhook = excluded.ScoutReportWebhook,
                    DefenseReportWebhook = excluded.DefenseReportWebhook,
                    ScoutSheetUrl = excluded.ScoutSheetUrl,
                    TelegramToken = excluded.TelegramToken,
                    UpdatedAt = CURRENT_TIMESTAMP;";
                    // Only null becomes NULL here, and an empty string is stored as empty text.
                    // Both read back as "" through GetServerConfig.
                    cmd.Parameters.AddWithValue("$boss", config.ServerBoss ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$wc", config.WorldChatWebhook ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$scout", config.ScoutReportWebhook ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$def", config.DefenseReportWebhook ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$sheet", config.ScoutSheetUrl ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$token", config.TelegramToken ?? (object)DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public ServerConfig GetServerConfig(string server)
        {
            // When no row exists, the caller gets this fresh ServerConfig with its defaults and
            // LastMaintenanceTime left unset.
            var config = new ServerConfig();

            // Read server configuration strictly from target's private DB
            string dynamicConnString = GetDynamicServerConnectionString(server);
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, server);

                // Backward compatibility: add columns missing from older databases
                EnsureOmniNetColumnsExist(conn);

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT ServerBoss, WorldChatWebhook, ScoutReportWebhook, DefenseReportWebhook, ScoutSheetUrl, TelegramToken, LastMaintenanceTime FROM ServerConfig WHERE Id = 1;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            config.ServerBoss = !reader.IsDBNull(0) ? reader.GetString(0) : "";
                            config.WorldChatWebhook = !reader.IsDBNull(1) ? reader.GetString(1) : "";
                            config.ScoutReportWebhook = !reader.IsDBNull(2) ? reader.GetString(2) : "";
                            config.DefenseReportWebhook = !reader.IsDBNull(3) ? reader.GetString(3) : "";
                            config.ScoutSheetUrl = !reader.IsDBNull(4) ? reader.GetString(4) : "";
                            config.TelegramToken = !reader.IsDBNull(5) ? reader.GetString(5) : "";

                            // LastMaintenanceTime is only assigned when the column holds a value.
                            // UpdateServerMaintenanceTime relies on this to recognise the first
                            // write.
                            if (!reader.IsDBNull(6))
                            {
                                config.LastMaintenanceTime = reader.GetDateTime(6);
                            }
                        }
                    }
                }
            }
            return config;
        }

        public bool UpdateServerMaintenanceTime(string server, long maintenanceTimeMs)
        {
            // The input is milliseconds since the Unix epoch, read as UTC: 0 is the epoch itself,
            // and 90000 is one minute thirty seconds after it. Values outside the DateTimeOffset
            // range throw ArgumentOutOfRangeException.
            DateTime maintenanceDateUtc = DateTimeOffset.FromUnixTimeMilliseconds(maintenanceTimeMs).UtcDateTime;

            // Read/Write timestamp from target's private server DB
            ServerConfig current = GetServerConfig(server);
            // DateTime equality compares ticks only, so the stored value matches whatever its
            // Kind. Returning false tells the caller nothing changed and nothing was written.
            if (current.LastMaintenanceTime.HasValue && current.LastMaintenanceTime.Value == maintenanceDateUtc)
            {
                return false;
            }

            string dynamicConnString = GetDynamicServerConnectionString(server);
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, server);
                EnsureOmniNetColumnsExist(conn);

                using (var cmd = conn.CreateCommand())
                {
                    // If no config row exists yet, this creates row 1 holding only the maintenance
                    // time, and the other settings start empty.
                    cmd.CommandText = @"
                INSERT INTO ServerConfig (Id, LastMaintenanceTime) 
                VALUES (1, $maintTime)
                ON CONFLICT(Id) DO UPDATE SET 
                    LastMaintenanceTime = excluded.LastMaintenanceTime,
                    UpdatedAt = CURRENT_TIMESTAMP;";
                    cmd.Parameters.AddWithValue("$maintTime", maintenanceDateUtc);
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        public List<AllianceConfig> GetAllianceConfigs(string server)
        {
            var configs = new List<AllianceConfig>();

            // Read alliance records strictly from target server's private DB
            string dynamicConnString = GetDynamicServerConnectionString(server);
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, server);

                using (var cmd = conn.CreateCommand())
                {
                    // Rows come back sorted by name, and NULL optional fields become "".
                    cmd.CommandText = "SELECT AllianceName, AllianceBoss, AllianceChatWebhook, DefenseReportWebhook FROM AllianceConfig ORDER BY AllianceName ASC;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            configs.Add(new AllianceConfig
                            {
                                AllianceName = reader.GetString(0),
                                AllianceBoss = !reader.IsDBNull(1) ? reader.GetString(1) : "",
                                AllianceChatWebhook = !reader.IsDBNull(2) ? reader.GetString(2) : "",
                                DefenseReportWebhook = !reader.IsDBNull(3) ? reader.GetString(3) : ""
                            });
                        }
                    }
                }
            }
            return configs;
        }

        public System.Collections.Generic.List<(string LordName, bool IsMain)> GetAllianceMembersDetailed(string server, string allianceName)
        {
            var members = new System.Collections.Generic.List<(string LordName, bool IsMain)>();
            // This opens the file by path and skips EnsureServerDatabaseInitialized, so
            // AccountInfo must already exist there.
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={GetServerDbPath(server)}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Main accounts (keepAlive 1) come first, then the rest by name.
                    cmd.CommandText = "SELECT lordName, keepAlive FROM AccountInfo WHERE alliance = $ally ORDER BY keepAlive DESC, lordName ASC;";
                    cmd.Parameters.AddWithValue("$ally", allianceName);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only a keepAlive of exactly 1 counts as main.
                            members.Add((reader.GetString(0), reader.GetInt32(1) == 1));
                        }
                    }
                }
            }
            return members;
        }

        public DateTime? GetLastAllianceRosterSync(string serverName, string allianceName)
        {
            // Read roster sync timestamp strictly from target server's private database file
            string dynamicConnString = GetDynamicServerConnectionString(serverName);

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
                {
                    conn.Open();
                    // This skips EnsureServerDatabaseInitialized, so AllianceMembers must already
                    // exist in the file.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT MAX(updatedAt) FROM AllianceMembers WHERE allianceName = $ally;";
                        cmd.Parameters.AddWithValue("$ally", allianceName);
                        var result = cmd.ExecuteScalar();

                        if (result != null && result != DBNull.Value)
                        {
                            // updatedAt is read as UTC and returned in local time. MAX over no
                            // matching rows yields NULL, which gives null.
                            DateTime dbUtcTime = DateTime.SpecifyKind(Convert.ToDateTime(result), DateTimeKind.Utc);
                            return dbUtcTime.ToLocalTime();
                        }
                    }
                }
            }
            return null;
        }

        private void EnsureOmniNetColumnsExist(Microsoft.Data.Sqlite.SqliteConnection conn)
        {
            using (var alterCmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('ServerConfig') WHERE name='ScoutSheetUrl'", conn))
            {
                if (Convert.ToInt32(alterCmd.ExecuteScalar()) == 0)
                {
                    using (var addCmd = new Microsoft.Data.Sqlite.SqliteCommand("ALTER TABLE ServerConfig ADD COLUMN ScoutSheetUrl TEXT", conn))
                    {
                        addCmd.ExecuteNonQuery();
                    }
                }
            }

            using (var alterCmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('ServerConfig') WHERE name='TelegramToken'", conn))
            {
                if (Convert.ToInt32(alterCmd.ExecuteScalar()) == 0)
                {
                    using (var addCmd = new Microsoft.Data.Sqlite.SqliteCommand("ALTER TABLE ServerConfig ADD COLUMN TelegramToken TEXT", conn))
                    {
                        addCmd.ExecuteNonQuery();
                    }
                }
            }

            using (var alterCmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('ServerConfig') WHERE name='DefenseReportWebhook'", conn))
            {
                if (Convert.ToInt32(alterCmd.ExecuteScalar()) == 0)
                {
                    using (var addCmd = new Microsoft.Data.Sqlite.SqliteCommand("ALTER TABLE ServerConfig ADD COLUMN DefenseReportWebhook TEXT", conn))
                    {
                        addCmd.ExecuteNonQuery();
                    }
                }
            }

            using (var alterCmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('ServerConfig') WHERE name='LastMaintenanceTime'", conn))
            {
                if (Convert.ToInt32(alterCmd.ExecuteScalar()) == 0)
                {
                    using (var addCmd = new Microsoft.Data.Sqlite.SqliteCommand("ALTER TABLE ServerConfig ADD COLUMN LastMaintenanceTime DATETIME", conn))
                    {
                        addCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Seeding runs only when the server has no tasks at all, so the defaults are created once
        /// and never re-added. Next run times are based on UTC.
        /// </summary>
        public void InitializeDefaultCronJobs(string server)
        {
            using (var checkCmd = _connection.CreateCommand())
            {
                checkCmd.CommandText = "SELECT COUNT(*) FROM ScheduledTasks WHERE Server = $srv";
                checkCmd.Parameters.AddWithValue("$srv", server);
                if (Convert.ToInt64(checkCmd.ExecuteScalar()) > 0) return;

                var baseTime = DateTime.UtcNow;

                // Server review task: default interval 60 min, first run after 75 min
                AddScheduledTask(server, "UPDATE_PRESTIGE", "", 60, baseTime.AddMinutes(75), "ANY");

                // Queue cleanup task: default interval 60 min
                AddScheduledTask(server, "CLEANUP_QUEUE", "", 60, baseTime.AddMinutes(2), "ANY");

                // State scan tasks for all 16 states: default interval 360 min
                for (int state = 0; state < 16; state++)
                {
                    // Every state scan gets the same 60-minute offset, so all 16 come due
                    // together. The payload is the state number, 0 to 15.
                    int offsetMin = 60; // Default start offset
                    AddScheduledTask(server, "SCAN_STATE", state.ToString(), 360, baseTime.AddMinutes(offsetMin), "ANY");
                }

                FileLogger.Log(LogLevel.Info, $"[Cron] Initialized default staggered task schedule for {server}.", "Database");
            }
        }

        public void UpdateScheduledTaskInterval(int id, int intervalMinutes)
        {
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE ScheduledTasks SET IntervalMinutes = $int WHERE Id = $id";
                    cmd.Parameters.AddWithValue("$int", intervalMinutes);
                    cmd.Parameters.AddWithValue("$id", id);
                    // An unknown id changes nothing and logs nothing. NextRunTime is left as it
                    // was.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        FileLogger.Log(LogLevel.Info, $"[Cron] Updated task ID {id} interval to {intervalMinutes} minutes.", "Database");
                    }
                }
            }
        }

        public bool HasScheduledTasks(string server)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM ScheduledTasks WHERE Server = $srv";
                cmd.Parameters.AddWithValue("$srv", server);
                var result = cmd.ExecuteScalar();
                return result != null && Convert.ToInt64(result) > 0;
            }
        }

        public void AddScheduledTask(string server, string action, string payload, int intervalMins, DateTime nextRun, string targetScope = "ANY")
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO ScheduledTasks (Server, TargetScope, Action, Payload, IntervalMinutes, NextRunTime, IsActive) VALUES ($srv, $scope, $act, $pay, $int, $nxt, 1)";
                cmd.Parameters.AddWithValue("$srv", server);
                cmd.Parameters.AddWithValue("$scope", targetScope);
                cmd.Parameters.AddWithValue("$act", action);
                cmd.Parameters.AddWithValue("$pay", payload ?? "");
                cmd.Parameters.AddWithValue("$int", intervalMins);
                // NextRunTime is written without conversion and later compared as text against
                // UtcNow, so nextRun must be UTC. The fixed-width, zero-padded format makes text
                // order match time order. Fractional seconds are dropped.
                cmd.Parameters.AddWithValue("$nxt", nextRun.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
        }

        public List<ScheduledTask> GetDueScheduledTasks()
        {
            var due = new List<ScheduledTask>();
            using (var cmd = _connection.CreateCommand())
            {
                // Check against UTC time string directly
                cmd.CommandText = "SELECT * FROM ScheduledTasks WHERE NextRunTime <= $now AND IsActive = 1";
                cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string scope = "ANY";
                        // Falls back to ANY when the column is absent. A NULL value becomes ""
                        // because DBNull.ToString returns an empty string.
                        try { scope = reader["TargetScope"]?.ToString() ?? "ANY"; } catch { }

                        due.Add(new ScheduledTask
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Server = reader["Server"].ToString(),
                            TargetScope = scope,
                            Action = reader["Action"].ToString(),
                            Payload = reader["Payload"].ToString(),
                            IntervalMinutes = Convert.ToInt32(reader["IntervalMinutes"]),
                            NextRunTime = DateTime.Parse(reader["NextRunTime"].ToString())
                        });
                    }
                    // Due tasks are not advanced here. The same tasks come back on every call
                    // until UpdateScheduledTaskNextRun moves NextRunTime past now. Parsed times
                    // have Kind Unspecified but hold UTC.
                    return due;
                }
            }
        }

        public List<ScheduledTask> GetAllScheduledTasks()
        {
            var allTasks = new List<ScheduledTask>();
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM ScheduledTasks ORDER BY NextRunTime ASC";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string scope = "ANY";
                            try { scope = reader["TargetScope"]?.ToString() ?? "ANY"; } catch { }

                            // NextRunTime is converted to local time here, unlike in
                            // GetDueScheduledTasks. Convert it back to UTC before passing it to
                            // UpdateScheduledTaskNextRun.
                            allTasks.Add(new ScheduledTask
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                Server = reader["Server"].ToString() ?? "",
                                TargetScope = scope,
                                Action = reader["Action"].ToString() ?? "",
                                Payload = reader["Payload"].ToString() ?? "",
                                IntervalMinutes = Convert.ToInt32(reader["IntervalMinutes"]),
                                NextRunTime = DateTime.SpecifyKind(DateTime.Parse(reader["NextRunTime"].ToString()), DateTimeKind.Utc).ToLocalTime()
                            });
                        }
                    }
                }
            }
            return allTasks;
        }

        public void PurgeCommandQueue(string serverName)
        {
            // A blank name returns without touching any database.
            if (string.IsNullOrWhiteSpace(serverName)) return;

            // Route queue deletion to target server's private database file
            string dynamicConnString = GetDynamicServerConnectionString(serverName);

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(dynamicConnString))
                {
                    conn.Open();
                    EnsureServerDatabaseInitialized(conn, serverName);
                    using (var cmd = conn.CreateCommand())
                    {
                        // Deletes every row whatever its status, including Executing and
                        // Broadcasting commands.
                        cmd.CommandText = "DELETE FROM CommandQueue;";
                        int deleted = cmd.ExecuteNonQuery();
                        FileLogger.Log(LogLevel.Info, $"[API] Purged {deleted} stuck jobs from {serverName} Command Queue.", "DatabaseManager");
                    }
                }
            }
        }

        public void UpdateScheduledTaskNextRun(int id, DateTime nextRun)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE ScheduledTasks SET NextRunTime = $nxt WHERE Id = $id";
                // nextRun must be UTC to match the UtcNow comparison in GetDueScheduledTasks.
                cmd.Parameters.AddWithValue("$nxt", nextRun.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
