using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class MarketStatsHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception> _logAction;

        public MarketStatsHandler(DatabaseManager db, Action<LogLevel, string, string, Exception> logAction)
        {
            _db = db;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "GET")
                return Task.FromResult(("{\"error\":\"Only GET and POST requests are supported.\"}", 405, "application/json; charset=utf-8"));

            string server = "";
            string targetResource = "";
            int hours = 24;

            try 
            {
                if (context.Request.HttpMethod == "GET")
                {
                    var pathParts = (context.Request.Url?.AbsolutePath.ToLower() ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pathParts.Length >= 3 && pathParts[0] == "market" && pathParts[1] == "stats")
                    {
                        server = pathParts[2];
                        if (pathParts.Length >= 4) targetResource = pathParts[3];
                    }

                    if (string.IsNullOrWhiteSpace(server)) server = context.Request.QueryString["server"] ?? ""; 
                    if (string.IsNullOrWhiteSpace(targetResource)) targetResource = context.Request.QueryString["resource"] ?? "";

                    int.TryParse(context.Request.QueryString["hours"] ?? "24", out hours);
                    if (hours <= 0) hours = 24;
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    using var doc = JsonDocument.Parse(requestBody);
                    var root = doc.RootElement;
                    server = root.TryGetProperty("server", out var sProp) ? sProp.GetString() ?? "" : "";
                    targetResource = root.TryGetProperty("resource", out var rProp) ? rProp.GetString() ?? "" : "";
                    
                    if (root.TryGetProperty("hours", out var hProp))
                    {
                        if (hProp.ValueKind == JsonValueKind.Number) hours = hProp.GetInt32();
                        else if (hProp.ValueKind == JsonValueKind.String && int.TryParse(hProp.GetString(), out int h)) hours = h;
                    }
                    if (hours <= 0) hours = 24;
                }

                if (string.IsNullOrWhiteSpace(server)) 
                    return Task.FromResult(("{\"error\":\"Missing 'server' parameter in URL path or query.\"}", 400, "application/json; charset=utf-8"));

                var stats = _db.GetComprehensiveMarketStats(server);

                if (!string.IsNullOrWhiteSpace(targetResource))
                {
                    var match = stats.FirstOrDefault(s => s.Resource.Equals(targetResource, StringComparison.OrdinalIgnoreCase));
                    string actualResourceName = match?.Resource ?? targetResource; 

                    var rawOrders = _db.GetMarketHistory(server, actualResourceName, "Sell", hours);
                    var (buyBook, sellBook) = _db.GetLatestOrderBook(server, actualResourceName);
                    var imbalances = _db.GetMarketImbalance(server, actualResourceName, hours);

                    int candleMinutes = 15;
                    if (hours >= 720) candleMinutes = 240;
                    else if (hours >= 168) candleMinutes = 60;

                    var candles = !rawOrders.Any() ? new System.Collections.Generic.List<object>() : rawOrders
                        .GroupBy(t => t.Timestamp / (candleMinutes * 60))
                        .Select(g => new 
                        {
                            timestamp = g.Key * (candleMinutes * 60),
                            open = g.OrderBy(t => t.Timestamp).First().Price,
                            high = g.Max(t => t.Price),
                            low = g.Min(t => t.Price),
                            close = g.OrderBy(t => t.Timestamp).Last().Price
                        })
                        .OrderBy(c => c.timestamp)
                        .ToList<object>();

                    var imbalanceCandles = !imbalances.Any() ? new System.Collections.Generic.List<object>() : imbalances
                        .GroupBy(p => p.Timestamp / (candleMinutes * 60))
                        .Select(g => new
                        {
                            timestamp = g.Key * (candleMinutes * 60),
                            netBuyPressure = g.Sum(p => p.NetBuyPressure)
                        })
                        .OrderBy(c => c.timestamp)
                        .ToList<object>();

                    var result = new
                    {
                        summary = match,
                        chartData = candles,
                        buyOrders = buyBook,
                        sellOrders = sellBook,
                        imbalanceChart = imbalanceCandles
                    };

                    var options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                    options.Converters.Add(new MibeFen.Services.DoubleRoundingConverter()); 
                    
                    string json = JsonSerializer.Serialize(result, options);
                    string activeTarget = string.IsNullOrWhiteSpace(targetResource) ? "ALL" : targetResource.ToUpper();
                    _logAction(LogLevel.Info, $"[API] Served market stats for {server} (Resource: {activeTarget}) via {context.Request.HttpMethod}", "TcpListener", null);
                    return Task.FromResult((json, 200, "application/json; charset=utf-8"));
                }
                else
                {
                    var options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                    options.Converters.Add(new MibeFen.Services.DoubleRoundingConverter()); 
                    string json = JsonSerializer.Serialize(stats, options);
                    _logAction(LogLevel.Info, $"[API] Served market stats for {server} (Resource: ALL) via {context.Request.HttpMethod}", "TcpListener", null);
                    return Task.FromResult((json, 200, "application/json; charset=utf-8"));
                }
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, $"Failed to process market stats request: {ex.Message}", "TcpListener", ex);
                return Task.FromResult((JsonSerializer.Serialize(new { error = "Error: " + ex.Message }), 400, "application/json; charset=utf-8"));
            }
        }
    }
}
