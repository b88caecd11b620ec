/*
 * Answers map queries for one server in two modes. With module=states it runs two aggregate SQL
 * queries over MapData and returns per-state city counts plus distinct-owner totals. Otherwise it
 * passes the state, lord, alliance, match-mode and sort filters to
 * DatabaseManager.GetFilteredMapData, copies each row into a dictionary with defaults for DBNull,
 * and returns the rows with the ids from GetMyCityFieldIds. The query string is parsed here with
 * HttpUtility; a missing server gives 400 and any exception a 500 with its message.
 */
using System;
using System.Data;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using MibeFen.Services;
using System.Collections.Specialized;
using System.Web;

namespace MibeFen.Handlers
{
    public class ApiMapDataHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiMapDataHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            try
            {
                // A null or empty query yields an empty collection, so every lookup below returns
                // null and falls to its default.
                NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
                
                string server = query["server"] ?? "";
                if (string.IsNullOrEmpty(server))
                    return Task.FromResult(("{\"error\":\"Missing server parameter.\"}", 400, "application/json"));

                string module = query["module"] ?? "";

                // Any other module value, including none, takes the filtered city-list path
                // further down.
                if (module == "states")
                {
                    // Counts only rows whose fieldType is 7, 8, 9 or 11, with one SUM per type
                    // under the alias written beside it; activeCities counts rows whose
                    // lastActivityDate falls within three days of SQLite's current UTC time.
                    string statesSql = @"
                        SELECT state, 
                               COUNT(*) as totalCities,
                               SUM(CASE WHEN lastActivityDate >= datetime('now', '-3 days') THEN 1 ELSE 0 END) as activeCities,
                               SUM(CASE WHEN fieldType = 8 THEN 1 ELSE 0 END) as alliedCities,
                               SUM(CASE WHEN fieldType = 9 THEN 1 ELSE 0 END) as neutralCities,
                               SUM(CASE WHEN fieldType = 7 THEN 1 ELSE 0 END) as enemyCities,
                               SUM(CASE WHEN fieldType = 11 THEN 1 ELSE 0 END) as noneCities
                        FROM MapData 
                        WHERE fieldType IN (7, 8, 9, 11)
                        GROUP BY state 
                        ORDER BY state ASC;";
                    DataTable dt = _db.ExecuteRawQuery(server, statesSql);
                    var stateList = new List<Dictionary<string, object>>();
                    foreach (DataRow row in dt.Rows)
                    {
                        // Each aggregate falls back to 0 on DBNull, and the keys repeat the SQL
                        // aliases so the client sees the same names.
                        stateList.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["state"] = row["state"] == DBNull.Value ? 0 : row["state"],
                            ["totalCities"] = row["totalCities"] == DBNull.Value ? 0 : row["totalCities"],
                            ["activeCities"] = row["activeCities"] == DBNull.Value ? 0 : row["activeCities"],
                            ["alliedCities"] = row["alliedCities"] == DBNull.Value ? 0 : row["alliedCities"],
                            ["neutralCities"] = row["neutralCities"] == DBNull.Value ? 0 : row["neutralCities"],
                            ["enemyCities"] = row["enemyCities"] == DBNull.Value ? 0 : row["enemyCities"],
                            ["noneCities"] = row["noneCities"] == DBNull.Value ? 0 : row["noneCities"]
                        });
                    }
                    
                    // Owners are counted once however many cities they hold, and NULL or blank
                    // owners are excluded. The CASE has no ELSE, so inactive rows yield NULL,
                    // which COUNT DISTINCT ignores.
                    string statsSql = @"
                        SELECT 
                            COUNT(DISTINCT owner) as totalPlayers,
                            COUNT(DISTINCT CASE WHEN lastActivityDate >= datetime('now', '-3 days') THEN owner END) as activePlayers
                        FROM MapData 
                        WHERE fieldType IN (7, 8, 9, 11) AND owner IS NOT NULL AND TRIM(owner) != '';";
                    DataTable dtStats = _db.ExecuteRawQuery(server, statsSql);
                    long totalPlayers = 0;
                    long activePlayers = 0;
                    // Both totals stay 0 if the query returns no row or a NULL value.
                    if (dtStats.Rows.Count > 0)
                    {
                        totalPlayers = dtStats.Rows[0]["totalPlayers"] == DBNull.Value ? 0L : Convert.ToInt64(dtStats.Rows[0]["totalPlayers"]);
                        activePlayers = dtStats.Rows[0]["activePlayers"] == DBNull.Value ? 0L : Convert.ToInt64(dtStats.Rows[0]["activePlayers"]);
                    }

                    // Player totals are exposed as activeLords and totalLords under stats.
                    var responseObj = new 
                    { 
                        states = stateList,
                        stats = new
                        {
                            activeLords = activePlayers,
                            totalLords = totalPlayers
                        }
                    };
                    
                    var optsStates = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                    return Task.FromResult((JsonSerializer.Serialize(responseObj, optsStates), 200, "application/json"));
                }

                // Filter defaults are "Any State" for state, empty lord and alliance, LIKE
                // matching and lastSeen ordering; these strings are passed to GetFilteredMapData
                // as given.
                string state = query["state"] ?? "Any State";
                string lord = query["lord"] ?? "";
                string alliance = query["alliance"] ?? "";
                string lordMatch = query["lordMatch"] ?? "LIKE";
                string allyMatch = query["allyMatch"] ?? "LIKE";
                string sortBy = query["sortBy"] ?? "lastSeen";

                DataTable fieldsDt = _db.GetFilteredMapData(server, state, lord, alliance, lordMatch, allyMatch, sortBy);
                // These ids are serialized as myCities next to the city list.
                var myCityIds = _db.GetMyCityFieldIds(server);

                var cities = new List<Dictionary<string, object>>();
                foreach (DataRow row in fieldsDt.Rows)
                {
                    // Column names read here, such as "City Name" and "Last Scanned", must be
                    // present in the returned table; a missing one throws and becomes a 500. Honor
                    // and lastScoutReportId are the exceptions, checked with Columns.Contains and
                    // defaulting to 0 and null. Numbers default to 0, Coords and Type to an empty
                    // string, Status to "Normal", and the rest to null.
                    var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["fieldId"] = row["FieldId"] == DBNull.Value ? 0 : row["FieldId"],
                        ["fieldType"] = row["FieldType"] == DBNull.Value ? 0 : row["FieldType"],
                        ["x"] = row["X"] == DBNull.Value ? 0 : row["X"],
                        ["y"] = row["Y"] == DBNull.Value ? 0 : row["Y"],
                        ["coords"] = row["Coords"] == DBNull.Value ? "" : row["Coords"],
                        ["type"] = row["Type"] == DBNull.Value ? "" : row["Type"],
                        ["level"] = row["Level"] == DBNull.Value ? 0 : row["Level"],
                        ["cityName"] = row["City Name"] == DBNull.Value ? null : row["City Name"],
                        ["lordName"] = row["Lord Name"] == DBNull.Value ? null : row["Lord Name"],
                        ["alliance"] = row["Alliance"] == DBNull.Value ? null : row["Alliance"],
                        ["prestige"] = row["Prestige"] == DBNull.Value ? 0 : row["Prestige"],
                        ["status"] = row["Status"] == DBNull.Value ? "Normal" : row["Status"],
                        ["playerLogoUrl"] = row["PlayerLogoUrl"] == DBNull.Value ? null : row["PlayerLogoUrl"],
                        ["honor"] = row.Table.Columns.Contains("Honor") && row["Honor"] != DBNull.Value ? row["Honor"] : 0,
                        ["lastScoutReportId"] = row.Table.Columns.Contains("lastScoutReportId") && row["lastScoutReportId"] != DBNull.Value ? row["lastScoutReportId"] : null,
                        ["lastScanned"] = row["Last Scanned"] == DBNull.Value ? null : row["Last Scanned"],
                        ["lastActive"] = row["Last Active"] == DBNull.Value ? null : row["Last Active"]
                    };
                    cities.Add(dict);
                }

                var responseData = new
                {
                    myCities = myCityIds,
                    cities = cities
                };

                // The camelCase policy renames only the anonymous object's properties; the
                // dictionary keys are already written in camelCase.
                var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                string json = JsonSerializer.Serialize(responseData, opts);
                return Task.FromResult((json, 200, "application/json"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }
    }
}
