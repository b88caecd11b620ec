using System;
using System.Collections.Generic;
using System.Linq;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>
    /// Numeric helpers for the market charts.
    /// </summary>
    public static class MathEngine
    {
        /// <summary>
        /// Groups the raw price records (Unix-second timestamps) into candles of the given
        /// length in minutes: open and close are the first and last price of each bucket, high
        /// and low its extremes, in time order.
        /// </summary>
        public static List<ScottPlot.OHLC> ConvertToCandlesticks(List<MarketOrderHistory> history, int intervalMinutes)
        {
            long span = intervalMinutes * 60L;
            return history
                .OrderBy(h => h.Timestamp)
                .GroupBy(h => h.Timestamp / span)
                .Select(g =>
                {
                    var items = g.ToList();
                    DateTime start = DateTimeOffset.FromUnixTimeSeconds(g.Key * span).DateTime.ToLocalTime();
                    return new ScottPlot.OHLC(items.First().Price, items.Max(i => i.Price), items.Min(i => i.Price),
                        items.Last().Price, start, TimeSpan.FromMinutes(intervalMinutes));
                })
                .ToList();
        }
    }
}
