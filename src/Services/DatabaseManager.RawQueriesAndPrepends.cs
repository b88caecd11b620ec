using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MibeFen.Models;
using MibeFen.Services;
using MibeFen.Controls;
using SQLitePCL;
using System.Text.Json;
using System.Text;
using System.Data;


namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        internal static object px(object val) => val ?? DBNull.Value;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<string>> _stateBuffer = new(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _wantedListThrottle = new(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _emergencyWakeUpThrottle = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _stateIds = new(StringComparer.OrdinalIgnoreCase)
        {
            {"FRIESLAND",0},{"SAXONY",1},{"NORTH MARCH",2},{"BOHEMIA",3},{"LOWER LORRAINE",4},{"FRANCONIA",5},{"THURINGIA",6},{"MORAVIA",7},
            {"UPPER LORRAINE",8},{"SWABIA",9},{"BAVARIA",10},{"CARINTHIA",11},{"BURGUNDY",12},{"LOMBARDY",13},{"TUSCANY",14},{"ROMAGNA",15}
        };


        public void ResetAndRebuildCronJobs()
        {
            lock (_dbLock)
            {
                // 1. Find all unique servers from the Accounts
                List<string> knownServers = new List<string>();
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT server FROM Accounts WHERE server IS NOT NULL AND TRIM(server) != '';";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            knownServers.Add(reader.GetString(0));
                        }
                    }
                }
                // 2. Wipe the entire ScheduledTasks table clean
                using (var transaction = _connection.BeginTransaction())
                {
                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "DELETE FROM ScheduledTasks;";
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }

                // 3. Re-seed standard default jobs
                DateTime now = DateTime.UtcNow;

                // Global Jobs (Server = SYSTEM, Account = ANY)
                AddScheduledTask("SYSTEM", "BACKUP_LIGHT", "", 1440, now.AddMinutes(1), "ANY");
                AddScheduledTask("SYSTEM", "BACKUP_FULL", "", 10080, now.AddMinutes(30), "ANY");

                // Per-Server Jobs
                foreach (var srv in knownServers)
                {
                    InitializeDefaultCronJobs(srv);
                }

                FileLogger.Log(LogLevel.Info, $"[Cron] Factory reset complete. Rebuilt global backups and schedules for {knownServers.Count} servers.", "DatabaseManager");
            }
        }

        public DataTable ExecuteRawQuery(string server, string sql)
        {
            // Pick the server database from the tables the query references.
            // PrestigeMonitor or MapData go to the Map DB.
            string dbType = "";
            if (sql.IndexOf("PrestigeMonitor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sql.IndexOf("MapData", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                dbType = "Map";
            }
            else if (sql.IndexOf("MarketOffers", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                dbType = "Market";
            }
            else if (sql.IndexOf("ScoutReports", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     sql.IndexOf("BattleReports", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                dbType = "Reports";
            }

            string conn = GetDynamicServerConnectionString(server, dbType);
            DataTable dt = new DataTable();

            try
            {
                using (var c = new SqliteConnection(conn))
                {
                    c.Open();
                    // Note: We don't use the global _dbLock here for a 
                    // raw query to prevent the UI from blocking for too long.
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        using (var r = cmd.ExecuteReader())
                        {
                            dt.Load(r);
                        }
                    }
                }
            }
            catch { }

            return dt;
        }

        public int SetAlliancePrepends()
        {
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = @"
            UPDATE Accounts 
            SET PrependGoals = Server || '-' || Alliance || '-PrependGoals.txt' 
            WHERE Alliance IS NOT NULL AND Trim(Alliance) != '';";
                    return cmd.ExecuteNonQuery();
                }
            }
        }
        public int ResetPrepends()
        {
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE Accounts SET PrependGoals = '';";
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public class BotCommand
        {
            public long Id { get; set; }
            public string JobId { get; set; } = "";
            public string Action { get; set; } = "";
            public string Payload { get; set; } = "";
            public string TargetScope { get; set; } = "ANY"; // e.g., "ANY" or "SESSION_123"
            public string Status { get; set; } = "Pending";
            public string Result { get; set; } = "";
        }

        public class MarketImbalance
        {
            public long Timestamp { get; set; }
            public double NetBuyPressure { get; set; }
        }
    }
}
