/*
 * Builds the dashboard JSON for one server, choosing sections by the optional module query value,
 * which is lowercased and defaults to "all". Each module adds its keys to one dictionary: roster
 * adds accountDetails, market adds market, activity adds prestige and alliances, and scouts and
 * battles each add up to 1000 report rows. An unknown module yields an empty object with status
 * 200. Table results are flattened by DataTableToList before camelCase serialization, and any
 * database error turns into a 500 carrying the exception message.
 */
using System;
using System.Data;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using MibeFen.Services;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class ApiDashboardHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        public ApiDashboardHandler(DatabaseManager db) => _db = db;

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            // server is required; a missing or whitespace value stops the request with 400 before
            // any database call.
            string server = context.Request.QueryString["server"] ?? "";
            if (string.IsNullOrWhiteSpace(server))
                return Task.FromResult(("{\"error\":\"Missing server parameter\"}", 400, "application/json"));

            string module = context.Request.QueryString["module"]?.ToLower() ?? "all";
            var data = new Dictionary<string, object>();

            try
            {
                if (module == "all" || module == "roster")
                {
                    data["accountDetails"] = DataTableToList(_db.GetServerDataTable(server, "AccountInfo"));
                }

                if (module == "all" || module == "market")
                {
                    data["market"] = _db.GetComprehensiveMarketStats(server);
                }

                if (module == "all" || module == "activity")
                {
                    data["prestige"] = DataTableToList(_db.GetServerDataTable(server, "PrestigeMonitor"));
                    var alliances = new List<object>();

                    // Each configured alliance costs one more member query, so this section grows
                    // with the number of configs.
                    var configs = _db.GetAllianceConfigs(server);
                    foreach (var cfg in configs)
                    {
                        var members = _db.GetAllianceMembersDetailed(server, cfg.AllianceName);
                        var memberList = new List<object>();
                        foreach (var (username, isOnline) in members)
                        {
                            // Each member serializes as an object with username and isOnline.
                            memberList.Add(new { username, isOnline });
                        }
                        alliances.Add(new { name = cfg.AllianceName, members = memberList });
                    }
                    data["alliances"] = alliances;
                }

                if (module == "all" || module == "scouts")
                {
                    // Favorites sort first, then newest; LIMIT caps the payload at 1000 rows.
                    data["scouts"] = DataTableToList(_db.ExecuteRawQuery(server, "SELECT * FROM ScoutReports ORDER BY isFavorite DESC, scoutTime DESC LIMIT 1000;"));
                }

                if (module == "all" || module == "battles")
                {
                    data["battles"] = DataTableToList(_db.ExecuteRawQuery(server, "SELECT * FROM BattleReports ORDER BY isFavorite DESC, battleTime DESC LIMIT 1000;"));
                }

                // The camelCase policy renames only object properties; dictionary keys are written
                // as they are, which is why DataTableToList lowercases them itself.
                var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                return Task.FromResult((JsonSerializer.Serialize(data, opts), 200, "application/json; charset=utf-8"));
            }
            catch (Exception ex)
            {
                return Task.FromResult((JsonSerializer.Serialize(new { error = ex.Message }), 500, "application/json"));
            }
        }

        /// <summary>
        /// Converts each row to a dictionary keyed by column name with only the first character
        /// lowercased, e.g. ScoutTime becomes scoutTime, and maps DBNull to null so it serializes
        /// as JSON null. A null table gives an empty list; a table with no rows gives the same.
        /// </summary>
        private List<Dictionary<string, object>> DataTableToList(DataTable dt)
        {
            var list = new List<Dictionary<string, object>>();
            if (dt == null) return list;
            foreach (DataRow row in dt.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    string key = col.ColumnName;
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Lowercase the first character of the column name
                        key = char.ToLowerInvariant(key[0]) + key.Substring(1);
                    }
                    dict[key] = row[col] == DBNull.Value ? null : row[col];
                }
                list.Add(dict);
            }
            return list;
        }
    }
}
