/*
 * Keeps per-server map intelligence in SQLite. ProcessFullStateScan merges one state's JSON tile
 * chunks into the MapData table of the "Map" database inside a single transaction. It classifies
 * each tile into a field type, removes player cities the scan no longer returned, and then calls
 * CheckWantedListStatus. The query methods read MapData back as a DataTable, a list of field ids
 * or an owner/alliance pair, while GetMyCityFieldIds, GetMyCityIntelByCoords and
 * UpdateCommandStatus work on the Cities and CommandQueue tables of the root database reached with
 * an empty suffix. ProcessFullStateScan, UpdateCommandStatus and three readers hold the shared
 * _serverDbLock, while GetFilteredMapData and GetTargetFieldIds open their connections without it;
 * CalculateTroopBurn and CalculateDefScore turn troop and defense JSON objects into single
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Models;
using Microsoft.Data.Sqlite;
using MibeFen.Services;
using Microsoft.Win32;
using System.Data.Common;

namespace MibeFen.Services;

public partial class DatabaseManager : IDisposable
{
    /// <summary>
    /// Upserts every tile with a nonzero id into MapData for the given state, then deletes that
    /// state's player-city rows that no chunk contained. Each chunk must be a JSON array of tile
    /// objects. Everything runs under _serverDbLock in one transaction. An empty chunks list
    /// upserts nothing and so deletes every type 7, 8, 9 or 11 row of the state.
    /// CheckWantedListStatus is reached only after a successful commit, once the lock is released.
    /// </summary>
    private void ProcessFullStateScan(string serverName, int state, List<string> chunks)
    {
        // The returned value is used as the SQLite connection string for the per-server "Map"
        // database.
        string dbPath = GetDynamicServerConnectionString(serverName, "Map");
        // Counts upserted tiles for the final log line only.
        int updated = 0;

        lock (_serverDbLock)
        {
            using (var conn = new SqliteConnection(dbPath))
            {
                conn.Open();
                // Runs before BeginTransaction, so it sits outside the scan's transaction.
                EnsureServerDatabaseInitialized(conn, serverName, "Map");

                using (var trans = conn.BeginTransaction())
                {
                    // Holds the id of every tile upserted by this scan; the stale-row pass below
                    // compares stored ids against this set.
                    HashSet<int> seenIds = new HashSet<int>();

                    // Maps an alliance name to the player-city field type for its relation: Enemy
                    // 7, Friendly 8, Neutral 9. Lookups ignore case. Other relation values are not
                    // added, so their alliances fall back to type 11, and a repeated alliance name
                    // keeps the last row read.
                    Dictionary<string, int> diploMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = conn.CreateCommand())
                    {
                        // Microsoft.Data.Sqlite requires a command on a connection with an open
                        // transaction to carry that transaction, so each command here is assigned
                        // it.
                        cmd.Transaction = trans;
                        cmd.CommandText = "SELECT AllianceName, Relation FROM Diplomacy;";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string allyName = reader.GetString(0);
                                string rel = reader.GetString(1);
                                if (rel.Equals("Enemy", StringComparison.OrdinalIgnoreCase)) diploMap[allyName] = 7;
                                else if (rel.Equals("Friendly", StringComparison.OrdinalIgnoreCase)) diploMap[allyName] = 8;
                                else if (rel.Equals("Neutral", StringComparison.OrdinalIgnoreCase)) diploMap[allyName] = 9;
                            }
                        }
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = trans;
                        // Merge rules on conflict: state, fieldType and status always take the new
                        // value. fieldLevel, prestige and honor keep the stored value unless the
                        // new one is above 0, and playerLogoUrl keeps it when the new one is NULL.
                        // owner, alliance and cityName keep stored values when the new one is NULL
                        // and the new type is 7, 8, 9 or 11, but a NULL replaces them for any
                        // other type such as 12. lastSeen is refreshed on both insert and update.
                        cmd.CommandText = @"
                                INSERT INTO MapData ( fieldId, x, y, state, fieldType, fieldLevel, owner, alliance, cityName, prestige, honor, status, playerLogoUrl, lastSeen ) 
                                    VALUES ( @fieldId, @x, @y, @state, @fieldType, @fieldLevel, @owner, @alliance, @cityName, @prestige, @honor, @status, @playerLogoUrl, CURRENT_TIMESTAMP )
                                ON CONFLICT(fieldId) DO UPDATE SET
                                    state = excluded.state, fieldType = excluded.fieldType,
                                    fieldLevel = CASE WHEN excluded.fieldLevel > 0 THEN excluded.fieldLevel ELSE MapData.fieldLevel END,
                                    owner = CASE WHEN excluded.owner IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.owner ELSE excluded.owner END,
                                    alliance = CASE WHEN excluded.alliance IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.alliance ELSE excluded.alliance END,
                                    cityName = CASE WHEN excluded.cityName IS NULL AND excluded.fieldType IN (7,8,9,11) THEN MapData.cityName ELSE excluded.cityName END,
                                    prestige = CASE WHEN excluded.prestige > 0 THEN excluded.prestige ELSE MapData.prestige END, 
                                    honor = CASE WHEN excluded.honor > 0 THEN excluded.honor ELSE MapData.honor END,
                                    status = excluded.status,
                                    playerLogoUrl = CASE WHEN excluded.playerLogoUrl IS NULL THEN MapData.playerLogoUrl ELSE excluded.playerLogoUrl END,
                                    lastSeen = CURRENT_TIMESTAMP;";

                        // Parameters are declared once with fixed types and only their Values
                        // change per tile, so one command serves every row.
                        cmd.Parameters.Add("@fieldId", SqliteType.Integer);
                        cmd.Parameters.Add("@x", SqliteType.Integer);
                        cmd.Parameters.Add("@y", SqliteType.Integer);
                        cmd.Parameters.Add("@state", SqliteType.Integer);
                        cmd.Parameters.Add("@fieldType", SqliteType.Integer);
                        cmd.Parameters.Add("@fieldLevel", SqliteType.Integer);
                        cmd.Parameters.Add("@owner", SqliteType.Text);
                        cmd.Parameters.Add("@alliance", SqliteType.Text);
                        cmd.Parameters.Add("@cityName", SqliteType.Text);
                        cmd.Parameters.Add("@prestige", SqliteType.Integer);
                        cmd.Parameters.Add("@honor", SqliteType.Integer);
                        cmd.Parameters.Add("@status", SqliteType.Integer);
                        cmd.Parameters.Add("@playerLogoUrl", SqliteType.Text);

                        // Each chunk is parsed on its own; a chunk whose root is not a JSON array
                        // throws from EnumerateArray and aborts the whole scan before Commit.
                        foreach (var rawTiles in chunks)
                        {
                            using (var doc = JsonDocument.Parse(rawTiles))
                            {
                                foreach (var tile in doc.RootElement.EnumerateArray())
                                {
                                    // A missing id gives 0 and the tile is skipped; an id that is
                                    // not a JSON number throws from GetInt32.
                                    int fId = tile.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                                    if (fId == 0) continue;

                                    // Missing or null string properties become empty strings here
                                    // and are turned into NULL when bound below.
                                    string cityNameVal = tile.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                                    string lordNameVal = tile.TryGetProperty("userName", out var uEl) ? uEl.GetString() ?? "" : "";
                                    string allyNameVal = tile.TryGetProperty("allianceName", out var aEl) ? aEl.GetString() ?? "" : "";
                                    int prestiVal = tile.TryGetProperty("prestige", out var prEl) ? prEl.GetInt32() : 0;
                                    int honorVal = tile.TryGetProperty("honor", out var hEl) ? hEl.GetInt32() : 0;
                                    string logoUrlVal = tile.TryGetProperty("playerLogoUrl", out var logoEl) ? logoEl.GetString() ?? "" : "";

                                    // x and y are derived from the id alone: for id 1605, x = 1605
                                    // % 800 = 5 and y = 1605 / 800 = 2.
                                    int absX = fId % 800;
                                    int absY = fId / 800;

                                    // A tile without a lord becomes 12 when its name contains
                                    // "NPC" or "Barbarian" in any case, and 11 otherwise. A tile
                                    // with a lord takes 7, 8 or 9 from diploMap when its alliance
                                    // has a recorded relation, and otherwise stays 11. Example: a
                                    // lord in an alliance marked Friendly gives 8; the same lord
                                    // with no alliance gives 11.
                                    int fType = 11;
                                    if (string.IsNullOrWhiteSpace(lordNameVal))
                                    {
                                        if (cityNameVal.IndexOf("NPC", StringComparison.OrdinalIgnoreCase) >= 0 || cityNameVal.IndexOf("Barbarian", StringComparison.OrdinalIgnoreCase) >= 0)
                                            fType = 12;
                                        else
                                            fType = 11;
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(allyNameVal) && diploMap.TryGetValue(allyNameVal, out int calcType))
                                            fType = calcType;
                                    }

                                    cmd.Parameters["@fieldId"].Value = fId;
                                    cmd.Parameters["@x"].Value = absX;
                                    cmd.Parameters["@y"].Value = absY;
                                    cmd.Parameters["@state"].Value = state;
                                    cmd.Parameters["@fieldType"].Value = fType;
                                    // Always 0, so the upsert never changes a stored fieldLevel
                                    // and new rows start at level 0.
                                    cmd.Parameters["@fieldLevel"].Value = 0;
                                    // Blank text is bound as NULL so the upsert's IS NULL checks
                                    // can keep the stored owner, alliance and city name for
                                    // player-city types.
                                    cmd.Parameters["@owner"].Value = !string.IsNullOrWhiteSpace(lordNameVal) ? (object)lordNameVal : DBNull.Value;
                                    cmd.Parameters["@alliance"].Value = !string.IsNullOrWhiteSpace(allyNameVal) ? (object)allyNameVal : DBNull.Value;
                                    cmd.Parameters["@cityName"].Value = !string.IsNullOrWhiteSpace(cityNameVal) ? (object)cityNameVal : DBNull.Value;
                                    // Zero or missing prestige and honor leave the stored values
                                    // in place through the upsert's greater-than-zero checks.
                                    cmd.Parameters["@prestige"].Value = prestiVal;
                                    cmd.Parameters["@honor"].Value = honorVal;

                                    // The row's status comes from the tile's own "state" property,
                                    // which is separate from the state parameter that selects the
                                    // map region.
                                    int csStatus = tile.TryGetProperty("state", out var csEl) ? csEl.GetInt32() : 0;
                                    bool isFurl = false;
                                    // "isFurlough" is read only when "furlough" is absent. JSON
                                    // true, the number 1, or the string "true" in any case count
                                    // as furlough; anything else, including false or 0, does not.
                                    if (tile.TryGetProperty("furlough", out var furlEl) || tile.TryGetProperty("isFurlough", out furlEl))
                                    {
                                        if (furlEl.ValueKind == JsonValueKind.True) isFurl = true;
                                        else if (furlEl.ValueKind == JsonValueKind.Number && furlEl.GetInt32() == 1) isFurl = true;
                                        else if (furlEl.ValueKind == JsonValueKind.String && furlEl.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true) isFurl = true;
                                    }

                                    // Furlough is folded in by adding 10, which GetFilteredMapData
                                    // decodes: tile state 2 with furlough stores 12, shown there
                                    // as "Truce (Holiday)".
                                    if (isFurl) csStatus += 10;

                                    cmd.Parameters["@status"].Value = csStatus;
                                    cmd.Parameters["@playerLogoUrl"].Value = !string.IsNullOrWhiteSpace(logoUrlVal) ? (object)logoUrlVal : DBNull.Value;
                                    // updated counts every tile processed, including an id
                                    // repeated across chunks, while seenIds keeps each id once.
                                    cmd.ExecuteNonQuery();
                                    updated++;
                                    seenIds.Add(fId);
                                }
                            }
                        }
                    }

                    using (var clearJoins = conn.CreateCommand())
                    {
                        clearJoins.Transaction = trans;
                        // Player-city rows of this state that the rescan did not return are removed
                        // after the upserts, so cities missing from the new scan disappear. This
                        // shares the transaction with the inserts, so a parse or SQL failure before
                        // Commit leaves the old rows in place.
                        List<int> staleIds = new List<int>();
                        // Only player-city types are candidates, so rows of any other type, NPC
                        // rows included, survive a rescan even when it does not return them.
                        clearJoins.CommandText = "SELECT fieldId FROM MapData WHERE state = @state AND fieldType IN (7, 8, 9, 11);";
                        clearJoins.Parameters.AddWithValue("@state", state);
                        // Ids are collected first and the reader is disposed before the DELETE
                        // runs on the same command.
                        using (var idReader = clearJoins.ExecuteReader())
                        {
                            while (idReader.Read())
                                if (!idReader.IsDBNull(0) && !seenIds.Contains(idReader.GetInt32(0))) staleIds.Add(idReader.GetInt32(0));
                        }
                        // The command keeps its @state parameter; @staleId is added and rebound
                        // for each id, and cleared sums the rows actually deleted.
                        clearJoins.CommandText = "DELETE FROM MapData WHERE fieldId = @staleId;";
                        var staleParam = clearJoins.Parameters.Add("@staleId", SqliteType.Integer);
                        int cleared = 0;
                        foreach (int staleId in staleIds)
                        {
                            staleParam.Value = staleId;
                            cleared += clearJoins.ExecuteNonQuery();
                        }
                        OnLog?.Invoke(LogLevel.Info, $"[Map Engine] Deleted {cleared} old player cities in State {state}.", "Database", null);
                    }

                    // Upserts and deletions become visible together here.
                    trans.Commit();
                    OnLog?.Invoke(LogLevel.Info, $"[Map Engine] [{serverName.ToUpper()}] Finished processing buffered State {state}. Total cities updated: {updated}.", "Database", null);
                }
            }
        }
        // Reached only after Commit succeeds, and it runs outside _serverDbLock.
        CheckWantedListStatus(serverName);
    }

    /// <summary>
    /// Sums weighted unit counts from a JSON object of unit name to count. Keys are lowercased and
    /// matched by substring in a fixed order, where the first match wins. "heavy cavalry" hits
    /// "heavy" for 35 before "cavalry" could give 18, and "horse archer" hits "archer" for 9.
    /// "catapult" skips the "cata" rule and reaches 250. Names matching no rule add nothing.
    /// Example: {"Swordsman":10,"Catapult":2} gives 10*7 + 2*250 = 570.
    /// </summary>
    private long CalculateTroopBurn(string troopsJson)
    {
        // Empty, whitespace-only or "{}" input returns 0 without parsing.
        if (string.IsNullOrWhiteSpace(troopsJson) || troopsJson == "{}")
        {
            return 0;
        }

        long totalBurn = 0;

        try
        {
            // Deserialization finishes before any summing, so JSON that is malformed or holds a
            // value that is not an integer is caught below and the method returns 0.
            var troops = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(troopsJson);
            if (troops != null)
            {
                foreach (var kvp in troops)
                {
                    string name = kvp.Key.ToLower();
                    long count = kvp.Value;

                    if (name.Contains("worker") || name.Contains("peasant")) totalBurn += count * 2;
                    else if (name.Contains("warrior") || name.Contains("militia")) totalBurn += count * 3;
                    else if (name.Contains("scout")) totalBurn += count * 5;
                    else if (name.Contains("pike")) totalBurn += count * 6;
                    else if (name.Contains("sword")) totalBurn += count * 7;
                    else if (name.Contains("archer")) totalBurn += count * 9;

                    else if (name.Contains("heavy") || name.Contains("cataphract") || (name.Contains("cata") && !name.Contains("catapult"))) totalBurn += count * 35;
                    else if (name.Contains("light") || name.Contains("cavalry") || name.Contains("cav")) totalBurn += count * 18;

                    else if (name.Contains("trans") || name.Contains("carriage")) totalBurn += count * 10;

                    else if (name.Contains("ballista")) totalBurn += count * 50;
                    else if (name.Contains("ram")) totalBurn += count * 100;
                    else if (name.Contains("catapult") || name.Contains("pult")) totalBurn += count * 250;
                }
            }
        } catch { }

        return totalBurn;
    }

    /// <summary>
    /// Adds up every count in the troops object and every value in the defense object, ignoring
    /// names and weights. Example: troops {"a":5,"b":3} and defense {"wall":2} give 10. Blank or
    /// "{}" inputs contribute 0. If the defense JSON fails to parse after the troops parsed, the
    /// troops total is still returned.
    /// </summary>
    private long CalculateDefScore(string troopsJson, string defenseJson)
    {
        long score = 0;
        try
        {
            if (!string.IsNullOrWhiteSpace(troopsJson) && troopsJson != "{}")
            {
                var tDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(troopsJson);
                if (tDict != null) foreach (var v in tDict.Values) score += v;
            }
            if (!string.IsNullOrWhiteSpace(defenseJson) && defenseJson != "{}")
            {
                var dDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(defenseJson);
                if (dDict != null) foreach (var v in dDict.Values) score += v;
            }
        }
        catch { }
        return score;
    }


    /// <summary>
    /// Returns the field ids from the Cities table of the root server database. A missing database
    /// file or a failing query yields an empty set, NULL ids are skipped, and repeated ids collapse
    /// into one entry.
    /// </summary>
    public HashSet<int> GetMyCityFieldIds(string serverName)
    {
        HashSet<int> fieldIds = new HashSet<int>();
        string connString = GetDynamicServerConnectionString(serverName, ""); // Pass EMPTY string for root DB

        var csb = new SqliteConnectionStringBuilder(connString);
        if (!File.Exists(csb.DataSource)) return fieldIds;

        lock (_serverDbLock)
        {
            using (var conn = new SqliteConnection(connString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT fieldId FROM Cities;";
                    try
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read()) 
                                if (!reader.IsDBNull(0)) fieldIds.Add(reader.GetInt32(0));
                        }
                    }
                    catch { } // Graceful fail if table doesn't exist yet or was wiped
                }
            }
        }
        return fieldIds;
    }

    /// <summary>
    /// Queries MapData for display. When a lord or alliance search is given, or stateName is "Any
    /// State", it searches player-city types across all states; otherwise it returns every row of
    /// one state. Results are capped at 20,000 rows, and the column aliases become the DataTable
    /// column names. A missing database file gives an empty table.
    /// </summary>
    public DataTable GetFilteredMapData(
        string serverName,
        string stateName,
        string lordSearch,
        string allianceSearch,
        string lordMatch = "LIKE",
        string allyMatch = "LIKE",
        string sortBy = "lastSeen")
    {
        DataTable dt = new DataTable();
        string connString = GetDynamicServerConnectionString(serverName, "Map");

        var csb = new SqliteConnectionStringBuilder(connString);
        if (!File.Exists(csb.DataSource)) return dt;

        using (var conn = new SqliteConnection(connString))
        {
            conn.Open();
            EnsureServerDatabaseInitialized(conn, serverName, "Map");

            using (var cmd = conn.CreateCommand())
            {
                // Any search text overrides the selected state, so a lord search with a specific
                // state chosen still scans all states.
                bool useGlobalDiscovery = !string.IsNullOrWhiteSpace(lordSearch) ||
                                          !string.IsNullOrWhiteSpace(allianceSearch) ||
                                          stateName.Equals("Any State", StringComparison.OrdinalIgnoreCase);

                // The Type labels cover the codes ProcessFullStateScan writes: 7 to 9 from
                // alliance relations, 11 for other cities and 12 for NPC tiles. Status codes 10 to
                // 16 are the furlough-shifted forms of 0 to 6, and unlisted codes show as
                // 'Normal'.
                string baseQuery = @"
                        SELECT 
                            m.fieldId AS [FieldId], m.fieldType AS [FieldType], m.x AS [X], m.y AS [Y],
                            m.x || ', ' || m.y AS [Coords],
                            CASE m.fieldType
                                WHEN 1 THEN 'FOREST' WHEN 2 THEN 'DESERT' WHEN 3 THEN 'HILL'
                                WHEN 4 THEN 'SWAMP' WHEN 5 THEN 'GRASSLAND' WHEN 6 THEN 'LAKE'
                                WHEN 7 THEN 'ENEMY' WHEN 8 THEN 'FRIENDLY' WHEN 9 THEN 'NEUTRAL'
                                WHEN 10 THEN 'FLAT' WHEN 11 THEN 'CITY' WHEN 12 THEN 'NPC'
                                ELSE 'UNKNOWN'
                            END AS [Type],
                            m.fieldLevel AS [Level],
                            m.cityName AS [City Name],
                            m.owner AS [Lord Name], m.alliance AS [Alliance], m.prestige AS [Prestige],
                            m.honor AS [Honor],
                            CASE m.status
                                WHEN 0 THEN 'Normal'
                                WHEN 1 THEN 'Peace' 
                                WHEN 2 THEN 'Truce' 
                                WHEN 3 THEN 'Beginner'
                                WHEN 5 THEN 'Holiday' 
                                WHEN 6 THEN 'Dream Truce'
                                WHEN 10 THEN 'Holiday'
                                WHEN 11 THEN 'Peace (Holiday)'
                                WHEN 12 THEN 'Truce (Holiday)'
                                WHEN 13 THEN 'Beginner (Holiday)'
                                WHEN 16 THEN 'Dream Truce (Holiday)'
                                ELSE 'Normal'
                            END AS [Status],
                            m.playerLogoUrl AS [PlayerLogoUrl],
                            m.lastScoutReportId AS [lastScoutReportId],
                            m.lastSeen AS [Last Scanned],
                            m.lastActivityDate AS [Last Active]
                        FROM MapData m ";

                // sortBy selects one of the fixed ORDER BY strings, and an unrecognized value
                // keeps lastSeen newest first; the caller's text never enters the SQL.
                string orderBy = " ORDER BY m.lastSeen DESC ";
                if (sortBy == "lastActive") orderBy = " ORDER BY m.lastActivityDate DESC ";
                else if (sortBy == "prestige") orderBy = " ORDER BY m.prestige DESC ";
                else if (sortBy == "alliance") orderBy = " ORDER BY m.alliance ASC, m.prestige DESC ";
                else if (sortBy == "lord") orderBy = " ORDER BY m.owner ASC ";
                else if (sortBy == "state") orderBy = " ORDER BY m.state ASC, m.prestige DESC ";
                else if (sortBy == "level") orderBy = " ORDER BY m.fieldLevel DESC, m.prestige DESC ";
                else if (sortBy == "status") orderBy = " ORDER BY m.status DESC, m.prestige DESC ";

                if (useGlobalDiscovery)
                {
                    // Global searches are limited to types 7, 8, 9 and 11, so rows of other types
                    // never appear in them.
                    cmd.CommandText = baseQuery + "WHERE m.fieldType IN (7, 8, 9, 11) ";

                    if (!string.IsNullOrWhiteSpace(lordSearch))
                    {
                        // EXACT compares the trimmed lord name ignoring case. The default mode
                        // wraps it in % wildcards, so a partial name matches any owner containing
                        // it.
                        if (lordMatch == "EXACT")
                        {
                            cmd.CommandText += " AND m.owner = @lord COLLATE NOCASE ";
                            cmd.Parameters.AddWithValue("@lord", lordSearch.Trim());
                        }
                        else if (lordMatch == "WANTED")
                        {
                            // WANTED filters only on the isWanted flag and does not use the search
                            // text, but some lord text must be present for this branch to be
                            // reached.
                            cmd.CommandText += " AND m.isWanted = 1 ";
                        }
                        else
                        {
                            cmd.CommandText += " AND m.owner LIKE @lord ";
                            cmd.Parameters.AddWithValue("@lord", $"%{lordSearch.Trim()}%");
                        }
                    }

                    // Offers the same EXACT and LIKE choice as for lords; alliances have no WANTED
                    // mode.
                    if (!string.IsNullOrWhiteSpace(allianceSearch))
                    {
                        if (allyMatch == "EXACT")
                        {
                            cmd.CommandText += " AND m.alliance = @alliance ";
                            cmd.Parameters.AddWithValue("@alliance", allianceSearch.Trim());
                        }
                        else
                        {
                            cmd.CommandText += " AND m.alliance LIKE @alliance ";
                            cmd.Parameters.AddWithValue("@alliance", $"%{allianceSearch.Trim()}%");
                        }
                    }
                    cmd.CommandText += orderBy + " LIMIT 20000;";
                }
                else
                {
                    // An unknown state name falls back to id 0, so only rows stored with state 0
                    // are returned.
                    int stateId = _stateIds.TryGetValue(stateName, out int val) ? val : 0;
                    cmd.CommandText = baseQuery + "WHERE m.state = @stateId " + orderBy + " LIMIT 20000;";
                    cmd.Parameters.AddWithValue("@stateId", stateId);
                }

                // DataTable.Load reads the whole result and builds its columns from the aliases.
                using (var reader = cmd.ExecuteReader()) dt.Load(reader);
            }
        }
        return dt;
    }

    /// <summary>
    /// Returns MapData field ids matching every given filter, each of which is optional. A null
    /// type, a null or non-positive level, or blank text leaves that filter out, and lord and
    /// alliance match as substrings. A missing database file or a state name not found in _stateIds
    /// returns an empty list without running a query. No row cap is applied.
    /// </summary>
    public List<int> GetTargetFieldIds(string serverName, int? fieldType, int? fieldLevel, string lordSearch = null, string allianceSearch = null, string stateSearch = null)
    {
        var fieldIds = new List<int>();
        string connString = GetDynamicServerConnectionString(serverName, "Map");

        var csb = new SqliteConnectionStringBuilder(connString);
        if (!File.Exists(csb.DataSource)) return fieldIds;

        using (var conn = new SqliteConnection(connString))
        {
            conn.Open();
            EnsureServerDatabaseInitialized(conn, serverName, "Map");

            using (var cmd = conn.CreateCommand())
            {
                // Base query targeting our new dedicated MapData table
                string baseQuery = "SELECT fieldId FROM MapData WHERE 1=1";

                // Starting from WHERE 1=1 lets each filter below append " AND ..." without
                // tracking whether it is the first.
                if (fieldType.HasValue)
                {
                    baseQuery += " AND fieldType = @type";
                    cmd.Parameters.AddWithValue("@type", fieldType.Value);
                }
                if (fieldLevel.HasValue && fieldLevel.Value > 0)
                {
                    baseQuery += " AND fieldLevel = @level";
                    cmd.Parameters.AddWithValue("@level", fieldLevel.Value);
                }
                if (!string.IsNullOrWhiteSpace(lordSearch))
                {
                    baseQuery += " AND owner LIKE @lord";
                    cmd.Parameters.AddWithValue("@lord", $"%{lordSearch.Trim()}%");
                }
                if (!string.IsNullOrWhiteSpace(allianceSearch))
                {
                    baseQuery += " AND alliance LIKE @alliance";
                    cmd.Parameters.AddWithValue("@alliance", $"%{allianceSearch.Trim()}%");
                }
                if (!string.IsNullOrWhiteSpace(stateSearch))
                {
                    // Here the state name is trimmed before lookup, and an unknown name stops the
                    // method instead of falling back to state 0.
                    if (_stateIds.TryGetValue(stateSearch.Trim(), out int stateId))
                    {
                        baseQuery += " AND state = @state";
                        cmd.Parameters.AddWithValue("@state", stateId);
                    }
                    else
                    {
                        return fieldIds; // Invalid state name, safely abort
                    }
                }

                cmd.CommandText = baseQuery;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The reader yields SQLite INTEGER values as Int64, so Convert.ToInt32
                        // narrows each id.
                        fieldIds.Add(Convert.ToInt32(reader["fieldId"]));
                    }
                }
            }
        }
        return fieldIds;
    }

    /// <summary>
    /// Looks up the owner and alliance last recorded in MapData for "x, y" coordinates. Input must
    /// be exactly two comma-separated integers: "120, 45" gives x 120 and y 45, while "120,45,1" or
    /// "a,45" return (null, null). A missing file, no matching row, or a row last seen more than 25
    /// hours ago also return (null, null).
    /// </summary>
    public (string Lord, string Alliance) GetMapIntelByCoords(string serverName, string coords)
    {
        if (string.IsNullOrWhiteSpace(coords)) return (null, null);

        string[] parts = coords.Split(',');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0].Trim(), out int x) ||
            !int.TryParse(parts[1].Trim(), out int y))
            return (null, null);

        string connString = GetDynamicServerConnectionString(serverName, "Map");
        var csb = new SqliteConnectionStringBuilder(connString);
        if (!File.Exists(csb.DataSource)) return (null, null);

        lock (_serverDbLock)
        {
            using (var conn = new SqliteConnection(connString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // When several rows share the coordinates, LIMIT 1 keeps whichever row SQLite
                    // returns first.
                    cmd.CommandText = "SELECT owner, alliance, lastSeen FROM MapData WHERE x = @x AND y = @y LIMIT 1;";
                    cmd.Parameters.AddWithValue("@x", x);
                    cmd.Parameters.AddWithValue("@y", y);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // 25-hour TTL. Anything older is considered deleted/stale.
                            DateTime lastSeen = reader.GetDateTime(2);
                            // CURRENT_TIMESTAMP in the upsert stores UTC, which matches
                            // DateTime.UtcNow here. A row seen 24 hours ago returns its names,
                            // which may themselves be null, while one seen 26 hours ago falls
                            // through to (null, null).
                            if ((DateTime.UtcNow - lastSeen).TotalHours <= 25)
                            {
                                string owner = reader.IsDBNull(0) ? null : reader.GetString(0);
                                string alliance = reader.IsDBNull(1) ? null : reader.GetString(1);
                                return (owner, alliance);
                            }
                        }
                    }
                }
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Returns the owner and alliance of the root database's Cities row whose coords text equals
    /// the argument exactly. No parsing or trimming is done, so the string must match the stored
    /// format. Blank input, a missing file, no match or a query error give (null, null).
    /// </summary>
    public (string Owner, string Alliance) GetMyCityIntelByCoords(string serverName, string coords)
    {
        if (string.IsNullOrWhiteSpace(coords)) return (null, null);

        string connString = GetDynamicServerConnectionString(serverName, "");
        if (!File.Exists(new SqliteConnectionStringBuilder(connString).DataSource)) return (null, null);

        // Using the existing lock prevents read/write contention during message processing
        lock (_serverDbLock)
        {
            using (var conn = new SqliteConnection(connString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT owner, alliance FROM Cities WHERE coords = @coords LIMIT 1;";
                    cmd.Parameters.AddWithValue("@coords", coords);
                    try
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return (
                                    reader.IsDBNull(0) ? null : reader.GetString(0),
                                    reader.IsDBNull(1) ? null : reader.GetString(1)
                                );
                            }
                        }
                    }
                    catch { } // Gracefully handle the very first message if the table is still being initialized
                }
            }
        }
        return (null, null);
    }


    /// <summary>
    /// Sets a CommandQueue row's status, and optionally its result, by id. A request to mark
    /// 'Completed' leaves the status unchanged for rows whose TargetScope is 'ALL'. A null
    /// resultMsg keeps the stored Result, and UpdatedAt is always refreshed. An id with no row
    /// updates nothing and raises no error.
    /// </summary>
    public void UpdateCommandStatus(string serverName, long commandId, string newStatus, string resultMsg = null)
    {
        string connString = GetDynamicServerConnectionString(serverName, "");

        lock (_serverDbLock)
        {
            using (var conn = new SqliteConnection(connString))
            {
                conn.Open();
                EnsureServerDatabaseInitialized(conn, serverName, "");

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                            UPDATE CommandQueue 
                            SET Status = CASE 
                                            WHEN TargetScope = 'ALL' AND @status = 'Completed' THEN Status 
                                            ELSE @status 
                                         END, 
                                Result = CASE WHEN @result IS NOT NULL THEN @result ELSE Result END, 
                                UpdatedAt = CURRENT_TIMESTAMP 
                            WHERE Id = @id;";

                    cmd.Parameters.AddWithValue("@id", commandId);
                    cmd.Parameters.AddWithValue("@status", newStatus);
                    // Null is bound as DBNull so the SQL's @result IS NOT NULL test keeps the old
                    // Result.
                    cmd.Parameters.AddWithValue("@result", (object)resultMsg ?? DBNull.Value);
                    cmd.ExecuteNonQuery();

                    // --- THE ABORTED ATTEMPT CLEANUP ---
                    // If this job is now attempting execution, instantly purge any older 
                    // 'Pending' jobs sharing this exact JobId to prevent ghost commands.
                    if (newStatus == "Attempting")
                    {
                        // Reuses the same command with @id still bound. The subquery finds this
                        // row's JobId, so other rows are cancelled only when this row exists. Only
                        // rows still 'Pending' change; those in any other status are untouched.
                        cmd.CommandText = @"
                                UPDATE CommandQueue 
                                SET Status = 'Cancelled', UpdatedAt = CURRENT_TIMESTAMP 
                                WHERE JobId = (SELECT JobId FROM CommandQueue WHERE Id = @id)
                                  AND Id != @id 
                                  AND Status = 'Pending';";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
