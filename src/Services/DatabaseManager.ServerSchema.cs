/*
 * Creates and upgrades the per-server SQLite schema and copies old market rows into it.
 * EnsureServerDatabaseInitialized runs once per server-and-module key in each process. It tunes
 * the connection and then builds one table group, chosen by module: the account-wide tables when
 * module is blank, or the Market, Map, Reports or Prestige tables. The Market branch calls
 * SafeMigrateMarketData when its table is empty, to pull rows from the legacy shared file.
 * GetServerDbPath builds the file path, and FormatRelativeTimeDb turns stored timestamps into
 * short relative text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Forms;
using MibeFen.Models;
using MibeFen.Networking;

namespace MibeFen.Services
{
    public partial class DatabaseManager
    {
        private void EnsureServerDatabaseInitialized(Microsoft.Data.Sqlite.SqliteConnection serverConnection, string serverName, string module = "")
        {
            // Example: server "EU3" with module "Market" gives "EU3_Market", and the default empty
            // module gives "EU3_". A module of "  " takes the same global branch as "" but gets
            // its own key.
            string moduleKey = $"{serverName}_{module}";
            if (_initializedServers.Contains(moduleKey))
                return;

            // WAL mode is stored in the database file itself. busy_timeout (milliseconds),
            // synchronous and cache_size apply only to this connection. Because of the early
            // return above, they are set only on the first connection seen for each key in this
            // process.
            using (var pragmaCmd = serverConnection.CreateCommand())
            {
                pragmaCmd.CommandText = @"
                    PRAGMA journal_mode=WAL; 
                    PRAGMA busy_timeout=5000; 
                    PRAGMA synchronous=NORMAL; 
                    PRAGMA cache_size=-64000;"; // 64MB cache directly in RAM per connection scope
                pragmaCmd.ExecuteNonQuery();
            }

            using (var cmd = serverConnection.CreateCommand())
            {
                // --- GLOBAL TABLES (None = applies to all modules) ---
                if (string.IsNullOrWhiteSpace(module))
                {
                    // The CREATE statement covers new files only. If AccountInfo already exists,
                    // nothing here changes it, so columns added later must come from the
                    // TryAddColumn calls below.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AccountInfo (
                        email TEXT PRIMARY KEY, password TEXT, lordName TEXT, title TEXT, alliance TEXT, 
                        prestige INTEGER DEFAULT 0, coins INTEGER DEFAULT 0, nations INTEGER DEFAULT 0, 
                        onWarLvls REAL DEFAULT 0.00, totalBurn REAL DEFAULT 0.00, totalRes REAL DEFAULT 0.00, 
                        advPort INTEGER DEFAULT 0, randomPort INTEGER DEFAULT 0, warPort INTEGER DEFAULT 0, 
                        artOfWar INTEGER DEFAULT 0, excal INTEGER DEFAULT 0, wealth INTEGER DEFAULT 0, 
                        ardeeHero INTEGER DEFAULT 0, crystalHero INTEGER DEFAULT 0, marsHero INTEGER DEFAULT 0, 
                        amplifier INTEGER DEFAULT 0, brokenGates INTEGER DEFAULT 0, endurance INTEGER DEFAULT 0, 
                        fleetFeet INTEGER DEFAULT 0, horde INTEGER DEFAULT 0, lost INTEGER DEFAULT 0, 
                        poison INTEGER DEFAULT 0, romanKit INTEGER DEFAULT 0, stone INTEGER DEFAULT 0, 
                        holyWater INTEGER DEFAULT 0, cityCount INTEGER DEFAULT 0, totalHeroLvls INTEGER DEFAULT 0,
                        totalUnappliedHeroLvls INTEGER DEFAULT 0,
                        keepAlive INTEGER DEFAULT 0, lastUpdate DATETIME DEFAULT CURRENT_TIMESTAMP);";
                    cmd.ExecuteNonQuery();
                    
                    // Migration
                    TryAddColumn(cmd, "AccountInfo", "holyWater", "INTEGER DEFAULT 0");
                    // faceUrl is not in the CREATE statement above, so this call is the only place
                    // that adds it, on both new and old files.
                    TryAddColumn(cmd, "AccountInfo", "faceUrl", "TEXT");
                    TryAddColumn(cmd, "AccountInfo", "keepAlive", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "AccountInfo", "cityCount", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "AccountInfo", "totalHeroLvls", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "AccountInfo", "totalUnappliedHeroLvls", "INTEGER DEFAULT 0");

                    // fieldId is the primary key, so there is one row per city field.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Cities (
                        fieldId INTEGER PRIMARY KEY,
                        timeSlot INTEGER,
                        name TEXT,
                        owner TEXT,
                        alliance TEXT,
                        prestige INTEGER,
                        coords TEXT,
                        state TEXT,
                        goals TEXT,
                        script TEXT,
                        abs INTEGER DEFAULT 0,
                        tra INTEGER DEFAULT 0,
                        at INTEGER DEFAULT 0,
                        rl INTEGER DEFAULT 0,
                        tre INTEGER DEFAULT 0,
                        wo INTEGER DEFAULT 0,
                        w INTEGER DEFAULT 0,
                        s INTEGER DEFAULT 0,
                        p INTEGER DEFAULT 0,
                        sw INTEGER DEFAULT 0,
                        a INTEGER DEFAULT 0,
                        c INTEGER DEFAULT 0,
                        cata INTEGER DEFAULT 0,
                        t INTEGER DEFAULT 0,
                        b INTEGER DEFAULT 0,
                        r INTEGER DEFAULT 0,
                        cp INTEGER DEFAULT 0,
                        burn INTEGER DEFAULT 0,
                        gold INTEGER DEFAULT 0,
                        food INTEGER DEFAULT 0,
                        wood INTEGER DEFAULT 0,
                        stone INTEGER DEFAULT 0,
                        iron INTEGER DEFAULT 0,
                        lastUpdate DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                    // Like AccountInfo, an existing Cities table is left as it was, which is why
                    // the goals and script columns are checked separately below.
                    cmd.ExecuteNonQuery();

                    // Ensure columns exist for legacy databases
                    using (var colCmd = serverConnection.CreateCommand())
                    {
                        // This uses an explicit check instead of TryAddColumn, so an Info log line
                        // is written only when a column is actually added, once per database.
                        if (!ColumnExists(colCmd, "Cities", "goals"))
                        {
                            colCmd.CommandText = "ALTER TABLE Cities ADD COLUMN goals TEXT;";
                            colCmd.ExecuteNonQuery();
                            OnLog?.Invoke(LogLevel.Info, $"[DB Migration] Added 'goals' column to Cities for {serverName}", "Database", null);
                        }
                        // Same pattern as goals. Each column is checked and added on its own, so a
                        // file that has one of the two columns but not the other still ends up
                        // with both.
                        if (!ColumnExists(colCmd, "Cities", "script"))
                        {
                            colCmd.CommandText = "ALTER TABLE Cities ADD COLUMN script TEXT;";
                            colCmd.ExecuteNonQuery();
                            OnLog?.Invoke(LogLevel.Info, $"[DB Migration] Added 'script' column to Cities for {serverName}", "Database", null);
                        }
                    }

                    // heroId is the primary key. cityFieldId holds the Cities.fieldId value of the
                    // hero's city, but no foreign key enforces this.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Heroes (
                        heroId INTEGER PRIMARY KEY,
                        heroName TEXT,
                        owner TEXT,
                        alliance TEXT,
                        cityName TEXT,
                        cityFieldId INTEGER,
                        lvl INTEGER DEFAULT 0,
                        ulvl INTEGER DEFAULT 0,
                        pol INTEGER DEFAULT 0,
                        att INTEGER DEFAULT 0,
                        intel INTEGER DEFAULT 0,
                        won INTEGER DEFAULT 0,
                        aow INTEGER DEFAULT 0,
                        exc INTEGER DEFAULT 0,
                        lastUpdate DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                    cmd.ExecuteNonQuery();

                    // The composite key lets the same lord name appear under several alliances,
                    // but only once within each alliance.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AllianceMembers (
                        allianceName TEXT,
                        lordName TEXT,
                        position TEXT,
                        prestige INTEGER,
                        honor INTEGER,
                        lastLogin DATETIME,
                        cities INTEGER,
                        population INTEGER,
                        notes TEXT,
                        isLocal INTEGER DEFAULT 0,
                        updatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        PRIMARY KEY (allianceName, lordName)
                    );";
                    cmd.ExecuteNonQuery();

                    // The CHECK (Id = 1) rule limits this table to a single settings row for the
                    // server. Inserting any other Id fails.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ServerConfig (
                        Id INTEGER PRIMARY KEY CHECK (Id = 1),
                        ServerBoss TEXT,
                        WorldChatWebhook TEXT,
                        ScoutReportWebhook TEXT,
                        DefenseReportWebhook TEXT,
                        ScoutSheetUrl TEXT,
                        TelegramToken TEXT,
                        LastMaintenanceTime DATETIME,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP);";
                    cmd.ExecuteNonQuery();

                    // One configuration row per alliance, keyed by its name.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AllianceConfig (
                        AllianceName TEXT PRIMARY KEY,
                        AllianceBoss TEXT,
                        AllianceChatWebhook TEXT,
                        DefenseReportWebhook TEXT,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP);";
                    cmd.ExecuteNonQuery();

                    // Status starts as 'Pending' when not given. UpdatedAt has no default, so it
                    // stays NULL until a writer sets it.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS CommandQueue (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        JobId TEXT NOT NULL,
                        TargetScope TEXT NOT NULL,
                        Action TEXT NOT NULL,
                        Payload TEXT NOT NULL,
                        Result TEXT,
                        Status TEXT DEFAULT 'Pending',
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME);";
                    cmd.ExecuteNonQuery();
                    
                    // Result is already in the CREATE statement. This call covers files whose
                    // CommandQueue was created before that column existed.
                    TryAddColumn(cmd, "CommandQueue", "Result", "TEXT");
                    TryAddColumn(cmd, "CommandQueue", "DispatchedTo", "TEXT");

                    // --- DATA OPTIMIZATION: Indexing Critical Query Paths ---
                    cmd.CommandText = @"
                        CREATE INDEX IF NOT EXISTS idx_cities_owner ON Cities(owner);
                        CREATE INDEX IF NOT EXISTS idx_heroes_owner ON Heroes(owner);
                        CREATE INDEX IF NOT EXISTS idx_cmd_status_time ON CommandQueue(Status, CreatedAt);";
                    // Microsoft.Data.Sqlite runs the statements of a multi-statement CommandText
                    // one after another. The queue index leads with Status, so filters on Status
                    // alone can also use it.
                    cmd.ExecuteNonQuery();
                    OnLog?.Invoke(LogLevel.Info, $"[DB Optimization] Performance indices ensured for {serverName} Data Shard.", "Database", null);
                }
                // --- MARKET TABLES ---
                else if (module.Equals("Market", StringComparison.OrdinalIgnoreCase))
                {
                    // All three statements run in one batch. The indexes on Resource then
                    // Timestamp, and on OrderType, are created alongside the table on first run.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS MarketOffers (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp INTEGER NOT NULL, Resource TEXT NOT NULL, 
                            OrderType TEXT NOT NULL, Rank INTEGER NOT NULL, Price REAL NOT NULL, Amount INTEGER NOT NULL
                        );
                        CREATE INDEX IF NOT EXISTS idx_marketoffers_res_time ON MarketOffers(Resource, Timestamp);
                        CREATE INDEX IF NOT EXISTS idx_marketoffers_ordertype ON MarketOffers(OrderType);";
                    cmd.ExecuteNonQuery();

                    // Data Migration Safety: If new tables are empty, pull from old monolithic schema
                    cmd.CommandText = "SELECT COUNT(*) FROM MarketOffers;";
                    // Only an empty MarketOffers table triggers the copy, so rows already in the
                    // new file are never duplicated. Example: the first start after the split
                    // finds 0 rows and copies them. If the legacy file has no market table, the
                    // count stays 0, and the check repeats in each new process.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        SafeMigrateMarketData(serverConnection, serverName);
                    }
                }
                // --- MAP TABLES ---
                else if (module.Equals("Map", StringComparison.OrdinalIgnoreCase))
                {
                    // The same table definition also appears in the Prestige branch, so whichever
                    // module initializes it first creates it. Only the Prestige branch adds an
                    // index to it.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS PrestigeMonitor(
                            lordName TEXT PRIMARY KEY, prestige INTEGER, lastUpdated DATETIME
                        );";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Diplomacy(
                            AllianceName TEXT PRIMARY KEY,
                            Relation TEXT,
                            UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                        );";
                    cmd.ExecuteNonQuery();

                    // The NOCASE index supports case-insensitive lookups by lord name. The primary
                    // key itself still compares with the default binary collation.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS WantedList(
                            lordName TEXT PRIMARY KEY,
                            bounty TEXT,
                            postedBy TEXT,
                            postedDate DATETIME DEFAULT CURRENT_TIMESTAMP
                        );
                        CREATE INDEX IF NOT EXISTS idx_wanted_lord_nocase ON WantedList(lordName COLLATE NOCASE);";
                    cmd.ExecuteNonQuery();

                    // fieldId is the primary key, so each map field is stored once and later scans
                    // must update or replace rows instead of appending.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS MapData(
                            fieldId INTEGER PRIMARY KEY,
                            x INTEGER, y INTEGER, state INTEGER,
                            fieldType INTEGER, fieldLevel INTEGER,
                            owner TEXT, alliance TEXT, cityName TEXT,
                            prestige INTEGER, honor INTEGER DEFAULT 0, status INTEGER DEFAULT 0,
                            lastScoutReportId TEXT, playerLogoUrl TEXT,
                            lastActivityDate DATETIME, lastSeen DATETIME DEFAULT CURRENT_TIMESTAMP
                        );";
                    cmd.ExecuteNonQuery();

                    // UNIQUE(Rank, ScanDate) allows one hero per rank per scan. A second plain
                    // INSERT for the same pair fails unless the writer uses a conflict clause.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS ServerHeroes (
                            Rank INTEGER,
                            HeroName TEXT,
                            OwnerName TEXT,
                            Level INTEGER,
                            Pol INTEGER,
                            Atk INTEGER,
                            Intel INTEGER,
                            ScanDate TEXT,
                            UNIQUE(Rank, ScanDate)
                        );
                        CREATE INDEX IF NOT EXISTS idx_serverheroes_date ON ServerHeroes(ScanDate);
                        CREATE INDEX IF NOT EXISTS idx_serverheroes_owner_nocase ON ServerHeroes(OwnerName COLLATE NOCASE);";
                    cmd.ExecuteNonQuery();

                    // These columns already appear in the CREATE statement. The calls matter only
                    // for MapData tables created by an older, narrower definition.
                    TryAddColumn(cmd, "MapData", "x", "INTEGER");
                    TryAddColumn(cmd, "MapData", "y", "INTEGER");
                    TryAddColumn(cmd, "MapData", "state", "INTEGER");
                    TryAddColumn(cmd, "MapData", "fieldType", "INTEGER");
                    TryAddColumn(cmd, "MapData", "fieldLevel", "INTEGER");
                    TryAddColumn(cmd, "MapData", "owner", "TEXT");
                    TryAddColumn(cmd, "MapData", "alliance", "TEXT");
                    TryAddColumn(cmd, "MapData", "cityName", "TEXT");
                    TryAddColumn(cmd, "MapData", "prestige", "INTEGER");
                    TryAddColumn(cmd, "MapData", "lastScoutReportId", "TEXT");
                    TryAddColumn(cmd, "MapData", "playerLogoUrl", "TEXT");
                    TryAddColumn(cmd, "MapData", "status", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "MapData", "lastActivityDate", "DATETIME");
                    TryAddColumn(cmd, "MapData", "honor", "INTEGER DEFAULT 0");
                    // isWanted is not in the CREATE statement, so every MapData table gets it from
                    // this call.
                    TryAddColumn(cmd, "MapData", "isWanted", "INTEGER DEFAULT 0");

                    // Backfill missing state values from coordinates
                    cmd.CommandText = "UPDATE MapData SET state = ((y / 200) * 4) + (x / 200) WHERE state IS NULL;";
                    cmd.ExecuteNonQuery();

                    // The indexes are created after the backfill, so the UPDATE above does not
                    // have to maintain idx_map_state while it rewrites rows.
                    cmd.CommandText = @"
                        CREATE INDEX IF NOT EXISTS idx_map_coords ON MapData(x, y);
                        CREATE INDEX IF NOT EXISTS idx_map_state ON MapData(state);
                        CREATE INDEX IF NOT EXISTS idx_map_owner ON MapData(owner, alliance);";
                    cmd.ExecuteNonQuery();
                }
                // --- REPORTS TABLES ---
                else if (module.Equals("Reports", StringComparison.OrdinalIgnoreCase))
                {
                    // Holds raw fetched pages, both URL and HTML, so parsing can happen later,
                    // separate from fetching.
                    cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS UnprocessedReports(
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        botEmail TEXT,
                        rawUrl TEXT,
                        rawHtml TEXT,
                        reportType TEXT, -- 'Scout' or 'Battle'
                        timestamp DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                    cmd.ExecuteNonQuery();

                    // reportId is the primary key, so storing the same report twice fails unless
                    // the writer handles the conflict.
                    cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ScoutReports(
                        reportId TEXT PRIMARY KEY,
                        fieldId INTEGER,
                        coords TEXT,
                        targetLord TEXT,
                        targetAlliance TEXT,
                        gold INTEGER, food INTEGER, wood INTEGER, stone INTEGER, iron INTEGER,
                        defenseJson TEXT, -- Stores array of traps/abatis/archers
                        troopsJson TEXT,  -- Stores array of garrisoned troops
                        scoutTime DATETIME DEFAULT CURRENT_TIMESTAMP
                    );
                    CREATE INDEX IF NOT EXISTS idx_scout_field ON ScoutReports(fieldId);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS BattleReports(
                        reportId TEXT PRIMARY KEY,
                        attacker TEXT,
                        defender TEXT,
                        coords TEXT,
                        isVictory INTEGER,
                        lootJson TEXT,
                        casualtiesJson TEXT,
                        battleTime DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                    cmd.ExecuteNonQuery();

                    // An AUTOINCREMENT key means every failed attempt gets its own row, including
                    // repeats against the same coordinates.
                    cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS FailedScouts(
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        coords TEXT,
                        targetLord TEXT,
                        reason TEXT, -- e.g., 'Beacon Tower level too high', 'Scouts annihilated'
                        attemptTime DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                    cmd.ExecuteNonQuery();
                    
                    // --- DATA OPTIMIZATION / MIGRATION ---
                    TryAddColumn(cmd, "ScoutReports", "isFavorite", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "BattleReports", "isFavorite", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "BattleReports", "attackerCity", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "attackerCoords", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "defenderCity", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "battleType", "TEXT");
                    
                    // RICH ANALYTICS FOR SCOUT REPORTS (Turning raw strings into queriable metrics)
                    TryAddColumn(cmd, "ScoutReports", "attackerName", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "attackerCity", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "attackerCoords", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "defenderCity", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "loyalty", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "ScoutReports", "population", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "ScoutReports", "buildingsJson", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "techsJson", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "heroJson", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "attackerHeroJson", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "defenderHeroJson", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "attackerAlliance", "TEXT");
                    TryAddColumn(cmd, "BattleReports", "defenderAlliance", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "totalRes", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "ScoutReports", "totalBurn", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "ScoutReports", "defScore", "INTEGER DEFAULT 0");
                    TryAddColumn(cmd, "ScoutReports", "attackerAlliance", "TEXT");
                    TryAddColumn(cmd, "ScoutReports", "attackerHeroJson", "TEXT");
                }
                // --- PRESTIGE TABLES ---
                else if (module.Equals("Prestige", StringComparison.OrdinalIgnoreCase))
                {
                    // The Prestige module creates the same table as the Map module and adds an
                    // index on lordName.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS PrestigeMonitor(
                            lordName TEXT PRIMARY KEY, prestige INTEGER, lastUpdated DATETIME
                        );
                        CREATE INDEX IF NOT EXISTS idx_lordName ON PrestigeMonitor(lordName);";
                    cmd.ExecuteNonQuery();
                }
            }

            // The key is recorded only after every branch step has succeeded, so a failure
            // part-way through leads to a full retry on the next call.
            _initializedServers.Add(moduleKey);
        }

        /// <summary>
        /// Example: "EU3 " becomes "ServerData_eu3.db", placed next to AppPaths.DbFile. Names that
        /// differ only in case or in outer spaces map to the same file. The base directory is used
        /// only when GetDirectoryName returns null. A bare file name gives "", and the result is
        /// then a relative path. A null serverName throws.
        /// </summary>
        public string GetServerDbPath(string serverName) =>
            Path.Combine(Path.GetDirectoryName(AppPaths.DbFile) ?? AppDomain.CurrentDomain.BaseDirectory,
                         $"ServerData_{serverName.ToLower().Trim()}.db");

        /// <summary>
        /// Copies MarketOffers from the legacy shared database into the new market database. Any
        /// failure is logged and not rethrown, so the caller's setup continues and the key is still
        /// recorded.
        /// </summary>
        private void SafeMigrateMarketData(Microsoft.Data.Sqlite.SqliteConnection newMarketConn, string serverName)
        {
            string legacyConnStr = GetDynamicServerConnectionString(serverName, ""); // Catches any old 'ServerData' globals
            // Only the file path is taken from the legacy connection string, because it is needed
            // both for the existence check and for ATTACH.
            string dataSource = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(legacyConnStr).DataSource;
            // Opening a SQLite connection can create a file that does not exist, so the check
            // comes first. With no legacy file there is nothing to copy and nothing is created.
            if (!File.Exists(dataSource)) return;

            try
            {
                // This connection is used only to confirm that the legacy table exists. The copy
                // itself goes through the new connection via ATTACH.
                using (var oldConn = new Microsoft.Data.Sqlite.SqliteConnection(legacyConnStr))
                {
                    oldConn.Open();
                    using (var checkCmd = oldConn.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='MarketOffers';";
                        // An old file without MarketOffers is skipped without logging anything.
                        if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                        {
                             using (var migCmd = newMarketConn.CreateCommand())
                             {
                                 // The path is bound as a parameter, so quotes or other special
                                 // characters in the file name need no escaping.
                                 migCmd.CommandText = "ATTACH DATABASE @oldDbPath AS OldDB;";
                                 migCmd.Parameters.AddWithValue("@oldDbPath", dataSource);
                                 migCmd.ExecuteNonQuery();
                                 // The following statements have no placeholders, so the parameter
                                 // from ATTACH is removed before the command is reused.
                                 migCmd.Parameters.Clear();
                                 // SELECT * matches columns by position, not by name. This works
                                 // only while the legacy table has the same number of columns in
                                 // the same order as the new one, Id included. The rows keep their
                                 // original Id values.
                                 migCmd.CommandText = "INSERT INTO MarketOffers SELECT * FROM OldDB.MarketOffers;";
                                 migCmd.ExecuteNonQuery();
                                 // Detaching releases the legacy file from the new connection once
                                 // the copy has finished.
                                 migCmd.CommandText = "DETACH DATABASE OldDB;";
                                 migCmd.ExecuteNonQuery();
                             }
                             OnLog?.Invoke(LogLevel.Info, $"[DB Migration] Safely copied Market Data from Legacy DB for {serverName}.", "DBManager", null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke(LogLevel.Error, $"[DB Migration] Market migration failed: {ex.Message}", "DBManager", ex);
            }
        }

        /// <summary>
        /// Returns short relative text for a stored timestamp, measured against the current UTC
        /// time.
        /// </summary>
        private string FormatRelativeTimeDb(DateTime? time)
        {
            if (!time.HasValue) return "Unknown";
            // Values with Unspecified kind, as read back from SQLite, are treated as UTC, which
            // matches CURRENT_TIMESTAMP. Local values are converted to UTC and UTC values are used
            // as they are.
            DateTime dt = time.Value.Kind == DateTimeKind.Local ? time.Value.ToUniversalTime() : 
                          time.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time.Value, DateTimeKind.Utc) : time.Value;
            TimeSpan diff = DateTime.UtcNow - dt;
            // Timestamps in the future, for example from a clock skew, show as "just now" instead
            // of a negative count.
            if (diff.TotalSeconds < 0) return "just now";
            if (diff.TotalSeconds < 60) return $"{(int)diff.TotalSeconds} secs ago";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} mins ago";
            // Example: 90 minutes gives TotalHours 1.5, so the text is "1 hrs 30 mins ago".
            // diff.Minutes is the leftover minutes within the hour, not the total.
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} hrs {diff.Minutes} mins ago";
            // Days are truncated. Example: 47 hours gives TotalDays 1.96, which becomes 1, so the
            // text is "1 day ago".
            int days = (int)diff.TotalDays;
            return days == 1 ? "1 day ago" : $"{days} days ago";
        }
    }
}
