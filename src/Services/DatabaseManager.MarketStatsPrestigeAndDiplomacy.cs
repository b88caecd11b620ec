/*
 * Reads market snapshots and statistics, syncs prestige and wanted-list flags onto map tiles,
 * sends wanted-target alerts, and rewrites alliance relations, each against a per-server SQLite
 * database chosen by GetDynamicServerConnectionString with a "Market" or "Map" kind. Every public
 * method except GetComprehensiveMarketStats opens its own short-lived connection inside
 * _serverDbLock, so those calls run one at a time. GetComprehensiveMarketStats holds no lock
 * itself but composes the market readers, each taking the lock separately. Market readers swallow
 * query failures and return empty or zero results, while the two Map writers batch their
 * statements in one transaction that commits only at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using MibeFen.Models;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Returns the most recent order-book snapshot for one resource: only rows sharing the
        /// resource's maximum Timestamp are read, so older snapshots are ignored. Rows are split by
        /// OrderType, with a case-insensitive "Buy" going to Buys and every other value to Sells.
        /// Both lists come back empty when no rows exist or the query fails.
        /// </summary>
        public (List<OrderBookEntry> Buys, List<OrderBookEntry> Sells) GetLatestOrderBook(string serverName, string resource)
        {
            var buys = new List<OrderBookEntry>();
            var sells = new List<OrderBookEntry>();
            string connStr = GetDynamicServerConnectionString(serverName, "Market");

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The subquery repeats the resource filter so the maximum is taken per resource;
                // Food rows at 100 and 160 plus Wood rows at 200 yield only the Food rows stamped
                // 160.
                cmd.CommandText = @"
                    SELECT OrderType, Price, Amount 
                    FROM MarketOffers 
                    WHERE Resource = @resource 
                    AND Timestamp = (SELECT MAX(Timestamp) FROM MarketOffers WHERE Resource = @resource)";

                cmd.Parameters.AddWithValue("@resource", resource);

                // Only the query is guarded; a failure while opening the connection still reaches
                // the caller.
                try
                {
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var entry = new OrderBookEntry
                        {
                            OrderType = reader.GetString(0),
                            Price = reader.GetDouble(1),
                            Amount = reader.GetDouble(2)
                        };

                        if (entry.OrderType.Equals("Buy", StringComparison.OrdinalIgnoreCase))
                            buys.Add(entry);
                        else
                            sells.Add(entry);
                    }
                }
                catch (SqliteException)
                {
                    // Table might not exist yet if the Market OCR hasn't run
                }
            }

            return (buys, sells);
        }
        /// <summary>
        /// Builds a series of net buy pressure per snapshot timestamp within the last hoursBack
        /// hours, oldest first. For each timestamp, Buy and Sell amounts are summed separately and
        /// subtracted, so a snapshot with 500 bought and 800 sold yields -300. The list is empty
        /// when no snapshot falls in the window or the query fails.
        /// </summary>
        public List<MarketImbalance> GetMarketImbalance(string serverName, string resource, int hoursBack = 24)
        {
            var imbalances = new List<MarketImbalance>();
            DateTimeOffset past = DateTimeOffset.UtcNow;
            past = past.AddHours(-hoursBack);
            // Timestamps are compared as Unix seconds; with hoursBack 24 the cutoff is now minus
            // 86,400 seconds.
            long cutoff = past.ToUnixTimeSeconds();

            string connStr = GetDynamicServerConnectionString(serverName, "Market");

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                // CAST to REAL keeps the volume sums floating-point for GetDouble; rows matching
                // neither 'Buy' nor 'Sell' add 0 to both sums.
                using var cmd = new SqliteCommand(@"
                        SELECT Timestamp, 
                               SUM(CASE WHEN OrderType = 'Buy' THEN CAST(Amount AS REAL) ELSE 0 END) as BuyVol,
                               SUM(CASE WHEN OrderType = 'Sell' THEN CAST(Amount AS REAL) ELSE 0 END) as SellVol
                        FROM MarketOffers 
                        WHERE Resource = @Resource AND Timestamp >= @Cutoff
                        GROUP BY Timestamp
                        ORDER BY Timestamp ASC", conn);

                cmd.Parameters.AddWithValue("@Resource", resource);
                cmd.Parameters.AddWithValue("@Cutoff", cutoff);

                try
                {
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        long ts = reader.GetInt64(0);
                        double buyVol = reader.GetDouble(1);
                        double sellVol = reader.GetDouble(2);
                        imbalances.Add(new MarketImbalance
                        {
                            Timestamp = ts,
                            NetBuyPressure = buyVol - sellVol
                        });
                    }
                }
                catch (SqliteException)
                {
                    // Table might not exist yet
                }
            }

            return imbalances;
        }
        /// <summary>
        /// Returns the newest Unix-second Timestamp for the resource, or 0 when there are no rows
        /// or the query throws; GetComprehensiveMarketStats treats 0 as no data.
        /// </summary>
        public long GetLatestMarketTimestamp(string serverName, string resource)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Market");

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT MAX(Timestamp) FROM MarketOffers WHERE Resource = @resource";
                cmd.Parameters.AddWithValue("@resource", resource);

                try
                {
                    var result = cmd.ExecuteScalar();
                    // MAX over zero rows still returns one row holding NULL, which arrives as
                    // DBNull, so both DBNull and null map to 0.
                    return (result == DBNull.Value || result == null) ? 0 : Convert.ToInt64(result);
                }
                catch { return 0; }
            }
        }
        /// <summary>
        /// Builds one stats row for each of four fixed resources from three reads: the latest order
        /// book for current and volume-weighted prices, the latest timestamp for freshness, and up
        /// to 168 hours of Sell history for 24-hour and 7-day high, low, mean, median and mode.
        /// Advice and a summary line are derived from the 24-hour figures. Prices are rounded to
        /// four decimals.
        /// </summary>
        public List<MarketResourceStats> GetComprehensiveMarketStats(string serverName)
        {
            // Sorts a copy and takes the middle value, or the mean of the two middle values for an
            // even count; 1, 3, 2, 4 sorts to 1, 2, 3, 4, mid is 2, and the result is (3 + 2) / 2
            // = 2.5. Null or empty input returns 0.
            double CalculateMedian(List<double> values)
            {
                if (values == null || values.Count == 0) return 0;
                var sorted = values.OrderBy(x => x).ToList();
                int mid = sorted.Count / 2;
                double median = (sorted.Count % 2 != 0) ? sorted[mid] : (sorted[mid] + sorted[mid - 1]) / 2.0;
                return Math.Round(median, 4);
            }

            // Groups values rounded to four decimals and returns the most frequent key; GroupBy
            // keeps first-seen order and OrderByDescending is stable, so a tie goes to the value
            // seen first, and 5, 7, 7, 5 returns 5.
            double CalculateMode(List<double> values)
            {
                if (values == null || values.Count == 0) return 0;
                var grouped = values.GroupBy(v => Math.Round(v, 4)).OrderByDescending(g => g.Count()).First();
                return Math.Round(grouped.Key, 4);
            }

            var stats = new List<MarketResourceStats>();
            string[] resources = { "Food", "Wood", "Stone", "Iron" };

            foreach (var resource in resources)
            {
                var (buys, sells) = GetLatestOrderBook(serverName, resource);

                // The best bid is the highest buy price and the best ask the lowest sell price; an
                // empty side reports 0.
                double currentBuy = buys.Any() ? Math.Round(buys.Max(b => b.Price), 4) : 0;
                double currentSell = sells.Any() ? Math.Round(sells.Min(s => s.Price), 4) : 0;

                // VWAP weights each price by its amount; buys at 2 for 100 and at 4 for 300 give
                // (200 + 1200) / 400 = 3.5. A side whose amounts total zero or less stays 0
                // instead of dividing by zero.
                double vwapBuy = 0;
                if (buys.Any())
                {
                    double buyVol = buys.Sum(b => b.Amount);
                    if (buyVol > 0) vwapBuy = buys.Sum(b => b.Price * b.Amount) / buyVol;
                }

                double vwapSell = 0;
                if (sells.Any())
                {
                    double sellVol = sells.Sum(s => s.Amount);
                    if (sellVol > 0) vwapSell = sells.Sum(s => s.Price * s.Amount) / sellVol;
                }

                // Calculate Last Updated directly from database timestamps
                long latestTs = GetLatestMarketTimestamp(serverName, resource);

                // LastUpdated shows the timestamp in local time, or "No Data" for the 0 returned
                // when nothing is stored.
                var statEntry = new MarketResourceStats
                {
                    Resource = resource,
                    CurrentBuyPrice = currentBuy,
                    CurrentSellPrice = currentSell,
                    VwapBuy = Math.Round(vwapBuy, 4),
                    VwapSell = Math.Round(vwapSell, 4),
                    LastUpdatedTimestamp = latestTs,
                    LastUpdated = latestTs > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(latestTs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                        : "No Data"
                };

                // Use SELL history for analytics, calculate 24h and 7d
                var sellHistory = GetMarketHistory(serverName, resource, "Sell", 168);

                // Without sell history the entry keeps its current and VWAP prices but gets no
                // ranges, advice or summary.
                if (!sellHistory.Any())
                {
                    stats.Add(statEntry);
                    continue;
                }

                // The full 168-hour list feeds the 7-day figures, and the 24-hour subset is
                // filtered from the same list, so both windows come from one history read.
                var allDbValues = sellHistory.Select(h => h.Price).ToList();

                // Time-windowed analytics: Calculate from database timestamps
                long cutoff24h = DateTimeOffset.UtcNow.AddHours(-24).ToUnixTimeSeconds();

                var dataPoints24h = sellHistory.Where(h => h.Timestamp >= cutoff24h).Select(h => h.Price).ToList();

                // When nothing falls in the last 24 hours the 24h fields are not assigned here,
                // and the advice and summary blocks below test High24h before using them.
                if (dataPoints24h.Any())
                {
                    statEntry.High24h = Math.Round(dataPoints24h.Max(), 4);
                    statEntry.Low24h = Math.Round(dataPoints24h.Min(), 4);
                    statEntry.Mean24h = Math.Round(dataPoints24h.Average(), 4);
                    statEntry.Median24h = CalculateMedian(dataPoints24h);
                    statEntry.Mode24h = CalculateMode(dataPoints24h);
                }

                // 7-day (168-hour) Analytics
                statEntry.High7d = Math.Round(allDbValues.Max(), 4);
                statEntry.Low7d = Math.Round(allDbValues.Min(), 4);
                statEntry.Mean7d = Math.Round(allDbValues.Average(), 4);
                statEntry.Median7d = CalculateMedian(allDbValues);
                statEntry.Mode7d = CalculateMode(allDbValues);

                // Trading Advice & Summary
                double activeBestPrice = statEntry.CurrentSellPrice > 0 ? statEntry.CurrentSellPrice : vwapSell;
                if (statEntry.High24h > 0 && activeBestPrice > 0)
                {
                    // Bands reach 30% from each end of the 24h range toward the mean; with low 10,
                    // mean 20 and high 40, BUY is at 13 or below, SELL at 34 or above, and HOLD
                    // between, so 12 gives BUY and 20 gives HOLD.
                    if (activeBestPrice <= (statEntry.Low24h + ((statEntry.Mean24h - statEntry.Low24h) * 0.30)))
                        statEntry.Advice = "BUY";
                    else if (activeBestPrice >= (statEntry.High24h - ((statEntry.High24h - statEntry.Mean24h) * 0.30)))
                        statEntry.Advice = "SELL";
                    else
                        statEntry.Advice = "HOLD";
                }

                if (statEntry.High24h > 0)
                {
                    // Calculate percentage of current price vs 24h median
                    double priceVsMedian = Math.Round((activeBestPrice / statEntry.Median24h) * 100.0, 1);

                    // Include whale pressure
                    double netWhalePressure = 0;
                    // Only the last snapshot from the past hour counts, shown in millions to one
                    // decimal: net buy pressure of 1,260,000 becomes 1.3, and with no snapshot in
                    // that hour it stays 0.
                    var recentImbalances = GetMarketImbalance(serverName, resource, hoursBack: 1);
                    var latestImbalance = recentImbalances.LastOrDefault();
                    if (latestImbalance != null)
                    {
                        netWhalePressure = Math.Round(latestImbalance.NetBuyPressure / 1_000_000.0, 1);
                    }

                    statEntry.Summary = $"{resource}: Price is {priceVsMedian}% of 24h Median. 1h Whale Pressure: {netWhalePressure}M.";
                }

                stats.Add(statEntry);
            }

            return stats;
        }
        // --- PEOPLE DATABASE METHODS ---
        public (int pCount, int totalCount) SyncPrestigeData(PrestigePayload payload)
        {
            // Upserts each lord's prestige from the payload into PrestigeMonitor, then copies the
            // resulting change times onto owned MapData tiles as lastActivityDate and recomputes
            // isWanted for every owned tile, all in one transaction. Returns the count of upserts
            // run and the row count of the map updates. A SqliteException whose message contains
            // PRIMARY KEY drops PrestigeMonitor instead of committing; other exceptions propagate.
            int totalAffectedTiles = 0;
            int successCount = 0;

            lock (_serverDbLock)
            {
                string connStr = GetDynamicServerConnectionString(payload.server, "Map");

                try
                {
                    using var conn = new SqliteConnection(connStr);
                    conn.Open();

                    EnsureServerDatabaseInitialized(conn, payload.server, "Map");

                    using (var pragmaCmd = conn.CreateCommand())
                    {
                        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
                        pragmaCmd.ExecuteNonQuery();
                    }

                    // lastUpdated marks when a lord's prestige last changed: a new lord gets the
                    // current time, an existing one gets it only when prestige differs or the
                    // stamp is NULL, and otherwise keeps the old time. A lord stored at 500 and
                    // resent at 500 keeps its stamp, while 520 moves it to now.
                    string insertQuery = @"
                                INSERT INTO PrestigeMonitor (lordName, prestige, lastUpdated)
                                VALUES (@name, @prestige, CURRENT_TIMESTAMP)
                                ON CONFLICT(lordName) DO UPDATE SET
                                    lastUpdated = CASE 
                                                    WHEN PrestigeMonitor.prestige <> excluded.prestige THEN CURRENT_TIMESTAMP 
                                                    WHEN PrestigeMonitor.lastUpdated IS NULL THEN CURRENT_TIMESTAMP 
                                                    ELSE PrestigeMonitor.lastUpdated 
                                                  END,
                                    prestige = excluded.prestige;";

                    using var tx = conn.BeginTransaction();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = insertQuery;
                        cmd.Transaction = tx;
                        // Parameters are created once with fixed types and only their values
                        // change per lord, so one command serves the whole loop.
                        cmd.Parameters.Add("@name", SqliteType.Text);
                        cmd.Parameters.Add("@prestige", SqliteType.Integer);

                        // On the PRIMARY KEY path the upserts are rolled back, yet successCount
                        // still reports how many were run before the failure.
                        foreach (var lordEntry in payload.lords)
                        {
                            try
                            {
                                cmd.Parameters["@name"].Value = lordEntry.lord;
                                cmd.Parameters["@prestige"].Value = lordEntry.prestige;
                                cmd.ExecuteNonQuery();
                                successCount++;
                            }
                            catch (SqliteException)
                            {
                                throw; // Handled by outer block
                            }
                        }
                    }

                    // Sync & Wanted List Triggers
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;

                        // Get count of tiles affected for logging
                        cmd.CommandText = "SELECT COUNT(*) FROM MapData WHERE owner IS NOT NULL AND owner != '';";
                        // activeOwners only feeds the debug log line below.
                        long activeOwners = Convert.ToInt64(cmd.ExecuteScalar());

                        // Performance Indexes
                        cmd.CommandText = @"
                                    CREATE INDEX IF NOT EXISTS idx_map_owner_nocase ON MapData(owner COLLATE NOCASE);
                                    CREATE INDEX IF NOT EXISTS idx_prestige_lord_nocase ON PrestigeMonitor(lordName COLLATE NOCASE);
                                    CREATE INDEX IF NOT EXISTS idx_wanted_lord_nocase ON WantedList(lordName COLLATE NOCASE);";
                        cmd.ExecuteNonQuery();

                        // The first UPDATE rewrites only tiles whose owner matches a
                        // PrestigeMonitor lord case-insensitively with a non-null lastUpdated that
                        // differs from the tile's date. The second sets isWanted to 1 or 0 for
                        // every owned tile, so a lord removed from WantedList has the flag
                        // cleared.
                        cmd.CommandText = @"
                                    UPDATE MapData 
                                    SET lastActivityDate = (
                                        SELECT lastUpdated 
                                        FROM PrestigeMonitor 
                                        WHERE PrestigeMonitor.lordName = MapData.owner COLLATE NOCASE
                                    )
                                    WHERE owner IS NOT NULL AND owner != '' 
                                      AND EXISTS (
                                          SELECT 1 
                                          FROM PrestigeMonitor 
                                          WHERE PrestigeMonitor.lordName = MapData.owner COLLATE NOCASE
                                            AND lastUpdated IS NOT NULL
                                            AND (MapData.lastActivityDate IS NULL OR MapData.lastActivityDate != PrestigeMonitor.lastUpdated)
                                      );

                                    -- THE NEW WANTED LIST TRIGGER --
                                    UPDATE MapData 
                                    SET isWanted = EXISTS (
                                        SELECT 1 FROM WantedList WHERE WantedList.lordName = MapData.owner COLLATE NOCASE
                                    )
                                    WHERE owner IS NOT NULL AND owner != '';";

                        int tilesFlagged = cmd.ExecuteNonQuery();
                        totalAffectedTiles = tilesFlagged;

                        OnLog?.Invoke(LogLevel.Debug, $"[PrestigeSync] Processed {successCount} incoming lords. Found {activeOwners} Map Tiles with owners. Successfully updated {tilesFlagged} Map Activity & Wanted Flags.", "DB", null);
                    }

                    // Committing last makes the prestige upserts, indexes and tile flags visible
                    // together; leaving without Commit rolls all of them back when tx is disposed.
                    tx.Commit();
                }
                catch (SqliteException ex) when (ex.Message.Contains("PRIMARY KEY"))
                {
                    OnLog?.Invoke(LogLevel.Warning, "PrestigeMonitor schema mismatch. Rebuilding table...", "DB", null);
                    RebuildPrestigeTable(connStr);
                }
            }
            return (successCount, totalAffectedTiles);
        }


        /// <summary>
        /// Drops PrestigeMonitor on its own connection outside any transaction; it does not
        /// recreate the table.
        /// </summary>
        private void RebuildPrestigeTable(string connString)
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DROP TABLE IF EXISTS PrestigeMonitor;";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Finds wanted lords whose map tiles are in a tracked state and, for each not alerted for
        /// that same state in the last 12 hours, sends an alert message in the background and logs
        /// it. Returns at once when the map database file is absent, since opening it would create
        /// an empty file.
        /// </summary>
        public void CheckWantedListStatus(string serverName)
        {
            string mapConnStr = GetDynamicServerConnectionString(serverName, "Map");
            if (!File.Exists(new SqliteConnectionStringBuilder(mapConnStr).DataSource)) return;

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(mapConnStr);
                conn.Open();

                // The crucial SQL Join and Grouping Trick to prevent table obliteration
                string trackedStates = "1, 2, 5, 6, 10, 11, 12, 16"; // peacetime, truce, holiday, dream truce

                // Grouping by lordName yields one row per wanted lord even across many tiles;
                // SQLite takes the bare m.status from the row holding MAX(lastActivityDate), so
                // the state reported belongs to the most recently active tile.
                string query = $@"
                            SELECT w.lordName, w.bounty, w.postedBy, w.postedDate, MAX(m.lastActivityDate), m.status
                            FROM WantedList w
                            INNER JOIN MapData m ON w.lordName = m.owner COLLATE NOCASE
                            WHERE m.status IN ({trackedStates})
                            GROUP BY w.lordName;";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = query;

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string lordName = reader.GetString(0);
                    string bounty = reader.IsDBNull(1) ? "Unknown" : reader.GetString(1);
                    string postedBy = reader.IsDBNull(2) ? "System" : reader.GetString(2);
                    // postedDate is read as non-null, while a null lastActivity is passed to
                    // FormatRelativeTimeDb as is.
                    DateTime postedDate = reader.GetDateTime(3);
                    DateTime? lastActivity = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
                    int state = reader.GetInt32(5);

                    // Every status admitted by the query has an explicit arm, so the default arm
                    // is not reached by these rows.
                    string stateName = state switch { 1 or 11 => "peacetime", 2 or 12 => "truce", 5 or 10 => "holiday", 6 or 16 => "dream truce", _ => "peacetime" };

                    // One-time trigger false-positive mitigation: 12 hour cooldown
                    string throttleKey = $"{serverName}_{lordName}_{stateName}";
                    if (_wantedListThrottle.TryGetValue(throttleKey, out DateTime lastAlert))
                    {
                        if ((DateTime.UtcNow - lastAlert).TotalHours < 12)
                        {
                            continue; // Skip firing alert, recently alerted for this exact event
                        }
                    }

                    // The stamp is written before the message is sent, so a failed send still
                    // suppresses the next 12 hours.
                    _wantedListThrottle[throttleKey] = DateTime.UtcNow;

                    string formattedActivity = FormatRelativeTimeDb(lastActivity);
                    // postedDate is taken as UTC and shown as a local calendar date.
                    string postedDateStr = DateTime.SpecifyKind(postedDate, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd");

                    string msg = $"<b>WANTED TARGET UPDATE</b>\n{lordName} is in {stateName}. Last activity: {formattedActivity}.\nBounty of {bounty} posted by {postedBy} on {postedDateStr}.";

                    // Dispatch internal DM
                    Task.Run(async () =>
                    {
                        try
                        {
                            var cfg = SettingsManager.Load(null);
                            string neat_dm_payload = JsonSerializer.Serialize(new
                            {
                                key = cfg.NEATOKey ?? "",
                                server = serverName,
                                username = "botfather@botfather.local",
                                channel = "world",
                                message = msg
                            });

                            using var client = new HttpClient();
                            var content = new StringContent(neat_dm_payload, Encoding.UTF8, "application/json");
                            await client.PostAsync("http://localhost:8025/sendmessage", content);
                        }
                        catch { }
                    });

                    // Logged as soon as the send is queued, before it completes or fails.
                    OnLog?.Invoke(LogLevel.Info, $"[Wanted List] Dispatched alert: {lordName} is in {stateName}.", "DB", null);
                }
            }
        }
        /// <summary>
        /// Replaces the Diplomacy table with the given relations and recolors alliance tiles in
        /// MapData to match, in one transaction. Entries with a blank alliance or relation are
        /// skipped. An empty list clears Diplomacy, moving every tile with fieldType 7, 8 or 9 to
        /// 11.
        /// </summary>
        public void UpdateDiplomacy(string serverName, List<DiplomacyRecord> relations)
        {
            string connStr = GetDynamicServerConnectionString(serverName, "Map");

            lock (_serverDbLock)
            {
                using var conn = new SqliteConnection(connStr);
                conn.Open();

                EnsureServerDatabaseInitialized(conn, serverName, "Map");

                using var tx = conn.BeginTransaction();

                // 1. Update Rosetta Stone
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Deleting first makes the table mirror only the current list, so alliances
                    // missing from it lose their relation.
                    cmd.CommandText = "DELETE FROM Diplomacy;";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "INSERT OR REPLACE INTO Diplomacy (AllianceName, Relation) VALUES (@ally, @rel);";
                    cmd.Parameters.Add("@ally", SqliteType.Text);
                    cmd.Parameters.Add("@rel", SqliteType.Text);

                    foreach (var record in relations)
                    {
                        if (!string.IsNullOrWhiteSpace(record.Alliance) && !string.IsNullOrWhiteSpace(record.Relation))
                        {
                            cmd.Parameters["@ally"].Value = record.Alliance;
                            cmd.Parameters["@rel"].Value = record.Relation;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // 2. Sweep MapData
                    cmd.CommandText = "UPDATE MapData SET fieldType = 11 WHERE fieldType IN (7, 8, 9);";
                    cmd.ExecuteNonQuery();

                    // Relation text must equal 'Enemy', 'Friendly' or 'Neutral' exactly, mapping
                    // to 7, 8 and 9; other text leaves the tile at 11, and fieldTypes outside 7 to
                    // 9 are never touched.
                    cmd.CommandText = @"
                                UPDATE MapData SET fieldType = 7 WHERE fieldType = 11 AND alliance IN (SELECT AllianceName FROM Diplomacy WHERE Relation = 'Enemy');
                                UPDATE MapData SET fieldType = 8 WHERE fieldType = 11 AND alliance IN (SELECT AllianceName FROM Diplomacy WHERE Relation = 'Friendly');
                                UPDATE MapData SET fieldType = 9 WHERE fieldType = 11 AND alliance IN (SELECT AllianceName FROM Diplomacy WHERE Relation = 'Neutral');";
                    cmd.ExecuteNonQuery();
                }
                // An exception before this point disposes tx uncommitted, rolling back both the
                // table rewrite and the tile sweep.
                tx.Commit();
            }
        }
    }
}
