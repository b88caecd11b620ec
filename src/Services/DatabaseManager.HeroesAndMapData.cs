/*
 * Stores and reads per-server map intelligence in a SQLite database chosen by
 * GetDynamicServerConnectionString with the "Map" kind: diplomacy relations, daily hero-ranking
 * snapshots and map tiles. Writers open a connection, call EnsureServerDatabaseInitialized and
 * write inside one transaction, while readers first check that the database file exists and return
 * an empty list when it does not. Every database method holds _serverDbLock for the whole life of
 * its connection, so these calls run one after another. Hero reads join ServerHeroes to MapData by
 * owner and to Diplomacy by alliance, and map ingestion reads Diplomacy to recode tiles before
 * upserting them. State scans arrive in chunks that are buffered per server and state, then handed
 * together to ProcessFullStateScan once the last one arrives.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using MibeFen.Models;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        // Buffer keys whose current scan has already received its chunk 1.
        private static readonly ConcurrentDictionary<string, byte> _stateScanStarted = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns every alliance relation stored for the server, or an empty list when the
        /// database file or the Diplomacy table is missing.
        /// </summary>
        public List<DiplomacyRecord> GetDiplomacy(string serverName)
        {
            var records = new List<DiplomacyRecord>();
            string connectionString = GetDynamicServerConnectionString(serverName, "Map");

            // Check if file exists before attempting to open connection
            string dbPath = new SqliteConnectionStringBuilder(connectionString).DataSource;
            if (!File.Exists(dbPath)) return records; // Return empty if DB doesn't exist yet

            lock (_serverDbLock)
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT AllianceName, Relation FROM Diplomacy;";
                        // Any query error, such as a Diplomacy table not yet created, is
                        // swallowed, and the method returns whatever rows were read before it,
                        // often none.
                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // NULL columns become empty strings, so callers never get a
                                    // null Alliance or Relation from here.
                                    records.Add(new DiplomacyRecord
                                    {
                                        Alliance = reader.IsDBNull(0) ? "" : reader.GetString(0),
                                        Relation = reader.IsDBNull(1) ? "" : reader.GetString(1)
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Replaces today's hero-ranking snapshot for the server with the given list, leaving
        /// snapshots from earlier days untouched.
        /// </summary>
        public void SaveServerHeroes(string serverName, List<ServerHero> heroes)
        {
            // A null or empty list returns before any connection is opened, so an empty scan never
            // wipes the stored snapshot for today.
            if (string.IsNullOrWhiteSpace(serverName) || heroes == null || !heroes.Any()) return;

            // The UTC date in zero-padded yyyy-MM-dd form is the snapshot key; because text order
            // equals date order, the ORDER BY DESC in GetServerHeroDates and the MAX in
            // GetServerHeroes find the newest day.
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            string connectionString = GetDynamicServerConnectionString(serverName, "Map");

            lock (_serverDbLock)
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    // Writers call this before their transaction; the readers never do, and
                    // instead skip a missing file and swallow query errors.
                    EnsureServerDatabaseInitialized(conn, serverName, "Map");

                    using (var transaction = conn.BeginTransaction())
                    {
                        // Deleting today's rows first makes a second save on the same UTC day
                        // replace the snapshot instead of duplicating it. The delete and the
                        // inserts share one transaction, so if an insert throws, disposal without
                        // Commit rolls back the delete too and the previous snapshot survives.
                        using (var delCmd = new SqliteCommand("DELETE FROM ServerHeroes WHERE ScanDate = @date;", conn, transaction))
                        {
                            delCmd.Parameters.AddWithValue("@date", today);
                            delCmd.ExecuteNonQuery();
                        }

                        using (var insertCmd = new SqliteCommand(@"
                            INSERT INTO ServerHeroes 
                            (Rank, HeroName, OwnerName, Level, Pol, Atk, Intel, ScanDate) 
                            VALUES (@rank, @name, @owner, @lvl, @pol, @atk, @intel, @date)", conn, transaction))
                        {
                            // Parameters are created once with their types and only their values
                            // change per hero; @date stays fixed for the whole batch.
                            insertCmd.Parameters.Add("@rank", SqliteType.Integer);
                            insertCmd.Parameters.Add("@name", SqliteType.Text);
                            insertCmd.Parameters.Add("@owner", SqliteType.Text);
                            insertCmd.Parameters.Add("@lvl", SqliteType.Integer);
                            insertCmd.Parameters.Add("@pol", SqliteType.Integer);
                            insertCmd.Parameters.Add("@atk", SqliteType.Integer);
                            insertCmd.Parameters.Add("@intel", SqliteType.Integer);
                            insertCmd.Parameters.AddWithValue("@date", today);

                            foreach (var h in heroes)
                            {
                                insertCmd.Parameters["@rank"].Value = h.Rank;
                                // Null names are stored as empty strings, which the readers'
                                // IsDBNull checks then pass through unchanged.
                                insertCmd.Parameters["@name"].Value = h.HeroName ?? "";
                                insertCmd.Parameters["@owner"].Value = h.OwnerName ?? "";
                                insertCmd.Parameters["@lvl"].Value = h.Level;
                                insertCmd.Parameters["@pol"].Value = h.Pol;
                                insertCmd.Parameters["@atk"].Value = h.Atk;
                                insertCmd.Parameters["@intel"].Value = h.Intel;
                                insertCmd.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                        FileLogger.Log(LogLevel.Info, $"[Intelligence] Saved {heroes.Count} Server Heroes for {serverName}.", "DatabaseManager");
                    }
                }
            }
        }
        /// <summary>
        /// Lists each distinct snapshot date for the server, newest first, for choosing a date to
        /// pass to GetServerHeroesByDate.
        /// </summary>
        public List<string> GetServerHeroDates(string serverName)
        {
            var dates = new List<string>();
            string connectionString = GetDynamicServerConnectionString(serverName, "Map");
            string dbPath = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
            if (!File.Exists(dbPath)) return dates;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // DESC on yyyy-MM-dd text sorts the most recent day first.
                        cmd.CommandText = "SELECT DISTINCT ScanDate FROM ServerHeroes ORDER BY ScanDate DESC;";
                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read()) dates.Add(reader.GetString(0));
                            }
                        }
                        catch { } // Table doesn't exist yet
                    }
                }
            }
            return dates;
        }

        /// <summary>
        /// Returns the snapshot saved under targetDate, ordered by rank, with each owner's alliance
        /// and that alliance's diplomatic relation attached.
        /// </summary>
        public List<ServerHero> GetServerHeroesByDate(string serverName, string targetDate)
        {
            var heroes = new List<ServerHero>();
            string connectionString = GetDynamicServerConnectionString(serverName, "Map");
            string dbPath = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
            if (!File.Exists(dbPath)) return heroes;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The subquery collapses MapData to one row per owner ignoring case;
                        // SQLite takes alliance from an arbitrary tile in each group. The CASE
                        // shows NULL, empty, '--' and '-UNALLIED-' as an empty alliance, but the
                        // Diplomacy join still uses the raw value. Example: hero owner "bob", a
                        // tile owned by "Bob" in alliance "ABC", and Diplomacy row ABC=Enemy give
                        // Alliance "ABC", Relation "Enemy". An owner with no tiles gives Alliance
                        // "" and Relation "None".
                        cmd.CommandText = @"
                            SELECT 
                                h.Rank, h.HeroName, h.OwnerName, h.Level, h.Pol, h.Atk, h.Intel,
                                CASE 
                                    WHEN m.alliance IS NULL OR m.alliance = '' OR m.alliance = '--' OR m.alliance = '-UNALLIED-' THEN ''
                                    ELSE m.alliance 
                                END as Alliance,
                                COALESCE(d.Relation, 'None') as Relation
                            FROM ServerHeroes h
                            LEFT JOIN (
                                SELECT owner, alliance 
                                FROM MapData 
                                WHERE owner IS NOT NULL AND owner != '' 
                                GROUP BY owner COLLATE NOCASE
                            ) m ON h.OwnerName = m.owner COLLATE NOCASE
                            LEFT JOIN Diplomacy d ON m.alliance = d.AllianceName COLLATE NOCASE
                            WHERE h.ScanDate = @date
                            ORDER BY h.Rank ASC";
                        // The date is compared as text, so it must match the stored yyyy-MM-dd
                        // form exactly or no rows return.
                        cmd.Parameters.AddWithValue("@date", targetDate);
                        // GetInt32 throws on a NULL numeric column; the catch then ends the read
                        // and the rows gathered so far are returned.
                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    heroes.Add(new ServerHero
                                    {
                                        Rank = reader.GetInt32(0),
                                        HeroName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                        OwnerName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                        Level = reader.GetInt32(3),
                                        Pol = reader.GetInt32(4),
                                        Atk = reader.GetInt32(5),
                                        Intel = reader.GetInt32(6),
                                        Alliance = reader.IsDBNull(7) ? "" : reader.GetString(7),
                                        Relation = reader.IsDBNull(8) ? "None" : reader.GetString(8)
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return heroes;
        }

        /// <summary>
        /// Same query and mapping as GetServerHeroesByDate, but for the most recent snapshot date
        /// in ServerHeroes.
        /// </summary>
        public List<ServerHero> GetServerHeroes(string serverName)
        {
            var heroes = new List<ServerHero>();
            string connectionString = GetDynamicServerConnectionString(serverName, "Map");
            string dbPath = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
            if (!File.Exists(dbPath)) return heroes;

            lock (_serverDbLock)
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // On an empty ServerHeroes table, MAX returns NULL, nothing equals NULL,
                        // and the result is an empty list.
                        cmd.CommandText = @"
                            SELECT 
                                h.Rank, h.HeroName, h.OwnerName, h.Level, h.Pol, h.Atk, h.Intel,
                                CASE 
                                    WHEN m.alliance IS NULL OR m.alliance = '' OR m.alliance = '--' OR m.alliance = '-UNALLIED-' THEN ''
                                    ELSE m.alliance 
                                END as Alliance,
                                COALESCE(d.Relation, 'None') as Relation
                            FROM ServerHeroes h
                            LEFT JOIN (
                                SELECT owner, alliance 
                                FROM MapData 
                                WHERE owner IS NOT NULL AND owner != '' 
                                GROUP BY owner COLLATE NOCASE
                            ) m ON h.OwnerName = m.owner COLLATE NOCASE
                            LEFT JOIN Diplomacy d ON m.alliance = d.AllianceName COLLATE NOCASE
                            WHERE h.ScanDate = (SELECT MAX(ScanDate) FROM ServerHeroes)
                            ORDER BY h.Rank ASC";
                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    heroes.Add(new ServerHero
                                    {
                                        Rank = reader.GetInt32(0),
                                        HeroName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                        OwnerName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                        Level = reader.GetInt32(3),
                                        Pol = reader.GetInt32(4),
                                        Atk = reader.GetInt32(5),
                                        Intel = reader.GetInt32(6),
                                        Alliance = reader.IsDBNull(7) ? "" : reader.GetString(7),
                                        Relation = reader.IsDBNull(8) ? "None" : reader.GetString(8)
                                    });
                                }
                            }
                        }
                        catch { } // Table doesn't exist yet
                    }
                }
            }
            return heroes;
        }

        /// <summary>
        /// Upserts a batch of map tiles for payload.Server in one transaction, recoding alliance
        /// tiles by stored diplomacy, then runs CheckWantedListStatus.
        /// </summary>
        public void ProcessMapData(MapPayload payload)
        {
            // Counted before validation so the debug line reports 0 when Fields is null.
            int fieldsCount = payload.Fields?.Count ?? 0;
            
            // THE PULSE: Log exactly what the Database is receiving
            OnLog?.Invoke(LogLevel.Debug, $"[Map Engine] Received Payload -> Server: '{payload.Server}', Fields: {fieldsCount}", "Database", null);

            // An empty server name or an empty or null tile list is logged and dropped before any
            // database work, and the wanted-list check is skipped as well.
            if (string.IsNullOrWhiteSpace(payload.Server) || payload.Fields == null || !payload.Fields.Any())
            {
                OnLog?.Invoke(LogLevel.Warning, "[Map Engine] Payload rejected! Server name is empty, or the Fields array failed to deserialize.", "Database", null);
                return;
            }

            string connectionString = GetDynamicServerConnectionString(payload.Server, "Map");
            
            // Any failure below is logged instead of thrown; the transaction is disposed without
            // Commit, so a partly written batch rolls back and no tiles from it remain.
            try 
            {
                lock (_serverDbLock)
                {
                    using (var conn = new SqliteConnection(connectionString))
                    {
                        conn.Open();
                        EnsureServerDatabaseInitialized(conn, payload.Server, "Map");

                        using (var transaction = conn.BeginTransaction())
                        {
                            // OPTIMIZATION: Query the Diplomacy table ONCE per payload into RAM
                            var diplomacyDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            // Each relation maps to a field type code: Enemy 7, Friendly 8,
                            // Neutral 9, ignoring case. Other relation text leaves the alliance
                            // out, so its tiles keep their type; for duplicate names the last row
                            // wins. A NULL in either column makes GetString throw and aborts the
                            // whole payload through the outer catch.
                            using (var getDipCmd = conn.CreateCommand())
                            {
                                getDipCmd.Transaction = transaction;
                                getDipCmd.CommandText = "SELECT AllianceName, Relation FROM Diplomacy;";
                                using (var reader = getDipCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        string ally = reader.GetString(0);
                                        string rel = reader.GetString(1);
                                        if (rel.Equals("Enemy", StringComparison.OrdinalIgnoreCase)) diplomacyDict[ally] = 7;
                                        else if (rel.Equals("Friendly", StringComparison.OrdinalIgnoreCase)) diplomacyDict[ally] = 8;
                                        else if (rel.Equals("Neutral", StringComparison.OrdinalIgnoreCase)) diplomacyDict[ally] = 9;
                                    }
                                }
                            }

                            // INGESTION PIPELINE: The Upsert Command
                            using (var upsertCmd = conn.CreateCommand())
                            {
                                upsertCmd.Transaction = transaction;
                                // ON CONFLICT(fieldId) requires a unique or primary key on fieldId
                                // in MapData. On update, state, type, level and status are always
                                // overwritten. For tiles whose incoming type, after recoding, is
                                // 7, 8, 9 or 11, a NULL owner, alliance or city name keeps the
                                // stored value, while other types overwrite with NULL. Prestige
                                // changes only when positive, a NULL logo keeps the old one, and
                                // lastSeen is always refreshed.
                                upsertCmd.CommandText = @"
                                    INSERT INTO MapData ( fieldId, x, y, state, fieldType, fieldLevel, owner, alliance, cityName, prestige, status, playerLogoUrl, lastSeen ) 
                                        VALUES ( @fieldId, @x, @y, @state, @fieldType, @fieldLevel, @owner, @alliance, @cityName, @prestige, @status, @playerLogoUrl, CURRENT_TIMESTAMP )
                                    ON CONFLICT(fieldId) DO UPDATE SET
                                        state = excluded.state,
                                        fieldType = excluded.fieldType,
                                        fieldLevel = excluded.fieldLevel,
                                        owner = CASE WHEN excluded.owner IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.owner ELSE excluded.owner END,
                                        alliance = CASE WHEN excluded.alliance IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.alliance ELSE excluded.alliance END,
                                        cityName = CASE WHEN excluded.cityName IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.cityName ELSE excluded.cityName END,
                                        prestige = CASE WHEN excluded.prestige > 0 THEN excluded.prestige ELSE MapData.prestige END,
                                        status = excluded.status,
                                        playerLogoUrl = CASE WHEN excluded.playerLogoUrl IS NULL THEN MapData.playerLogoUrl ELSE excluded.playerLogoUrl END,
                                        lastSeen = CURRENT_TIMESTAMP;";

                                // Prepare parameters
                                upsertCmd.Parameters.Add("@fieldId", SqliteType.Integer);
                                upsertCmd.Parameters.Add("@x", SqliteType.Integer);       
                                upsertCmd.Parameters.Add("@y", SqliteType.Integer);       
                                upsertCmd.Parameters.Add("@state", SqliteType.Integer);   
                                upsertCmd.Parameters.Add("@fieldType", SqliteType.Integer);
                                upsertCmd.Parameters.Add("@fieldLevel", SqliteType.Integer);
                                upsertCmd.Parameters.Add("@owner", SqliteType.Text);
                                upsertCmd.Parameters.Add("@alliance", SqliteType.Text);
                                upsertCmd.Parameters.Add("@cityName", SqliteType.Text);   
                                upsertCmd.Parameters.Add("@prestige", SqliteType.Integer);
                                upsertCmd.Parameters.Add("@status", SqliteType.Integer);   
                                upsertCmd.Parameters.Add("@playerLogoUrl", SqliteType.Text);

                                foreach (var field in payload.Fields)
                                {
                                    // The field id packs coordinates in rows of 800: id 160650
                                    // gives x 650 and y 200.
                                    int localX = field.FieldId % 800;
                                    int localY = field.FieldId / 800;
                                    // The map splits into a 4-wide grid of 200x200 blocks numbered
                                    // row by row; x 650 and y 200 give (200/200)*4 + 650/200 = 4 +
                                    // 3 = 7. Ids from 0 to 639999 give states 0 to 15.
                                    int calculatedState = (((localY / 200) * 4) + (localX / 200));

                                    int finalFieldType = field.FieldType;
                                    // Only type 11 tiles are recoded, and only when their alliance
                                    // has an Enemy, Friendly or Neutral row; unknown alliances
                                    // stay 11.
                                    if (finalFieldType == 11 && !string.IsNullOrWhiteSpace(field.Alliance) && diplomacyDict.TryGetValue(field.Alliance, out int relType))
                                    {
                                        finalFieldType = relType;
                                    }

                                    upsertCmd.Parameters["@fieldId"].Value = field.FieldId;
                                    upsertCmd.Parameters["@x"].Value = localX;
                                    upsertCmd.Parameters["@y"].Value = localY;
                                    upsertCmd.Parameters["@state"].Value = calculatedState;
                                    upsertCmd.Parameters["@fieldType"].Value = finalFieldType;
                                    upsertCmd.Parameters["@fieldLevel"].Value = field.FieldLevel;
                                    // Nulls are sent as DBNull so the IS NULL tests in the upsert
                                    // see SQL NULL and keep the stored text.
                                    upsertCmd.Parameters["@owner"].Value = field.Owner ?? (object)DBNull.Value;
                                    upsertCmd.Parameters["@alliance"].Value = field.Alliance ?? (object)DBNull.Value;
                                    upsertCmd.Parameters["@cityName"].Value = field.CityName ?? (object)DBNull.Value;
                                    // A null Prestige becomes SQL NULL, which fails the "> 0" test
                                    // in the upsert and keeps the stored prestige.
                                    upsertCmd.Parameters["@prestige"].Value = (object)field.Prestige ?? DBNull.Value;
                                    // A missing status is written as 0, so status is never NULL
                                    // and always replaces the stored value.
                                    upsertCmd.Parameters["@status"].Value = field.Status ?? 0;
                                    upsertCmd.Parameters["@playerLogoUrl"].Value = field.PlayerLogoUrl ?? (object)DBNull.Value;

                                    upsertCmd.ExecuteNonQuery();
                                }
                            }

                            transaction.Commit();
                            // Upper-casing the server name affects only this log text.
                            OnLog?.Invoke(LogLevel.Debug, $"[Map Engine] [{payload.Server.ToUpper()}] Successfully inserted {fieldsCount} tiles into the Database.", "Database", null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke(LogLevel.Error, "[Map Engine CRASH]: " + ex.Message, "Database", ex);
                // The full exception, with its stack trace, also goes to the console alongside the
                // logged message.
                Console.WriteLine("\n\n[FATAL SQLITE ERROR]: " + ex.ToString() + "\n\n");
            }

            // Sits outside the try, so it runs after both a committed and a failed batch, but not
            // after a rejected payload.
            CheckWantedListStatus(payload.Server);
        }

        /// <summary>
        /// Collects the raw JSON chunks of one state scan and processes them all once the final
        /// chunk arrives.
        /// </summary>
        public void ProcessStateScanChunkBuffered(string server, int state, string casRawJson, int chunkIndex, int totalChunks)
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(casRawJson)) return;

            // The state number is part of the key, so scans of different states on one server
            // buffer separately.
            string bufferKey = $"{server}_{state}";

            // Chunk 1 starts a new list when an earlier scan's chunk 1 was already buffered, which
            // drops partial chunks left from that scan. Chunks that arrived before it are kept.
            if (chunkIndex == 1)
            {
                if (_stateScanStarted.ContainsKey(bufferKey) || !_stateBuffer.ContainsKey(bufferKey))
                {
                    _stateBuffer[bufferKey] = new List<string>();
                }
                // Marks that this scan's chunk 1 has arrived; the next chunk 1 for this key before
                // completion starts a new list.
                _stateScanStarted[bufferKey] = 0;
            }

            // A chunk arriving before chunk 1, or for a key removed after completion, gets a fresh
            // list.
            if (!_stateBuffer.TryGetValue(bufferKey, out var buffer))
            {
                buffer = new List<string>();
                _stateBuffer[bufferKey] = buffer;
            }

            // Chunks are kept in arrival order, not by chunkIndex. Example with totalChunks 3
            // arriving 2, 1, 3: chunk 2 creates [c2], chunk 1 keeps that list since no scan was
            // started and gives [c2, c1], chunk 3 completes [c2, c1, c3].
            buffer.Add(casRawJson);

            // Any index at or above totalChunks counts as final, so a totalChunks of 0 or 1
            // processes on the first chunk. If ProcessFullStateScan throws, the removals below do
            // not run and the buffer stays.
            if (chunkIndex >= totalChunks)
            {
                ProcessFullStateScan(server, state, buffer);
                // Clearing both entries makes the next chunk 1 for this key start a fresh list.
                _stateBuffer.TryRemove(bufferKey, out _);
                _stateScanStarted.TryRemove(bufferKey, out _);
            }
        }
    }
}
