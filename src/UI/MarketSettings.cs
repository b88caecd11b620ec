/*
 * Holds the market price window's saved position, size and last chart choices, with defaults used
 * until values are stored.
 */
namespace MibeFen.UI
{
    public class MarketSettings
    {
        public int X { get; set; } = -1;
        public int Y { get; set; } = -1;
        public int Width { get; set; } = 1000;
        public int Height { get; set; } = 650;

        // Persisted UI States
        public string LastResource { get; set; } = "Food";
        public string LastChartType { get; set; } = "Price History";
        /// <summary>
        /// Index into the timeframe choices; 0 selects the first one.
        /// </summary>
        public int LastTimeframeIndex { get; set; } = 0;
    }
}
