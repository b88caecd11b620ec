using System;
using System.Net.Http;
using System.Text.Json; 
using System.Text.Json.Serialization;

namespace MibeFen.Models
{
    public class MarketOrder
    {
        /// <summary>
        /// Only this type maps lowercase JSON names; under default options the other market types
        /// use their C# names as they stand.
        /// </summary>
        [JsonPropertyName("price")]
        public double Price { get; set; }
        
        [JsonPropertyName("amount")]
        public long Amount { get; set; }
    }

    public class OrderBookEntry
    {
        public double Price { get; set; }
        /// <summary>
        /// Amount is a double here, but a long in MarketOrder and as Volume in MarketOrderHistory.
        /// </summary>
        public double Amount { get; set; }
        public string OrderType { get; set; } = "";
    }

    public class MarketOrderHistory
    {
        public long Timestamp { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
    }

    public class MarketAnomalyReport
    {
        public double CurrentPrice { get; set; }
        public double MeanPrice { get; set; }
        public double ZScore { get; set; }
        public bool IsAnomaly { get; set; }
        public string Severity { get; set; } = "Normal";
        public string ActionableAdvice { get; set; } = "Hold";
    }

    public class MarketIntelResponse
    {
        /// <summary>
        /// Success starts true, so a response counts as successful unless something sets it false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Server { get; set; } = "";
        public string Resource { get; set; } = "";
        public string Signal { get; set; } = "HOLD";
        public string Message { get; set; } = "Normal";
        public double CurrentPrice { get; set; }
        public double MeanPrice { get; set; }
        public double ZScore { get; set; }
    }

    public class MarketResourceStats
    {
        public string Resource { get; set; } = "";
        
        // --- TIMESTAMPS ---
        public long LastUpdatedTimestamp { get; set; } 
        /// <summary>
        /// The LastUpdated text is kept beside LastUpdatedTimestamp, and neither is derived from
        /// the other here.
        /// </summary>
        public string LastUpdated { get; set; } = "";

        // --- LIVE PRICES ---
        public double CurrentBuyPrice { get; set; }
        public double CurrentSellPrice { get; set; }
        /// <summary>
        /// Rounded to 4 decimals, and negative when buy exceeds sell; sell 1.23456 minus buy 1.2
        /// gives 0.0346.
        /// </summary>
        public double Spread => Math.Round(CurrentSellPrice - CurrentBuyPrice, 4);

        // --- VWAP ---
        public double VwapBuy { get; set; }
        public double VwapSell { get; set; }

        // --- 24-HOUR WINDOW STATS ---
        public double High24h { get; set; }
        public double Low24h { get; set; }
        public double Mean24h { get; set; }
        public double Median24h { get; set; }
        public double Mode24h { get; set; }

        // --- 7-DAY WINDOW STATS ---
        public double High7d { get; set; }
        public double Low7d { get; set; }
        public double Mean7d { get; set; }
        public double Median7d { get; set; }
        public double Mode7d { get; set; }

        // --- FINAL ACTIONABLE LOGIC ---
        public string Advice { get; set; } = "HOLD";
        public string Summary { get; set; } = "";
    }
}
