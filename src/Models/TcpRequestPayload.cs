using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MibeFen.Models
{
    /// <summary>
    /// Names must match the JSON exactly, including mixed casing such as "lordName", "NEATO_Note",
    /// "PrependGoals" and "Runscript", because System.Text.Json matches case-sensitively by
    /// default.
    /// </summary>
    public class TcpRequestPayload
    {
        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("event")]
        public string Event { get; set; }

        [JsonPropertyName("server")]
        public string Server { get; set; }

        [JsonPropertyName("resource")]
        public string Resource { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("lordName")]
        public string Lordname { get; set; }

        [JsonPropertyName("t")]
        public long? ClientTimestamp { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        /// <summary>
        /// Nullable value types let an absent field stay null, telling it apart from a sent 0 or
        /// false.
        /// </summary>
        [JsonPropertyName("offsetMinutes")] 
        public int? OffsetMinutes { get; set; }

        // Life Cycle & Setup. All nullable to ignore them during updates.
        [JsonPropertyName("delay")] public string Delay { get; set; }
        [JsonPropertyName("windowTitle")] public string WindowTitle { get; set; }
        
        // FlexibleBoolConverter translates true/false from JSON; missing values stay null.
        [JsonPropertyName("proxyFlag")] [JsonConverter(typeof(FlexibleBoolConverter))] public bool? Proxy { get; set; }
        
        [JsonPropertyName("additionalArguments")] public string AdditionalArguments { get; set; }
        [JsonPropertyName("keepAlive")] [JsonConverter(typeof(FlexibleBoolConverter))] public bool? KeepAlive { get; set; }
        [JsonPropertyName("NEATO_Note")] public string NEATO_Note { get; set; }
        [JsonPropertyName("sortOrder")] public int? SortOrder { get; set; }
        [JsonPropertyName("executableName")] public string ExecutableName { get; set; }
        [JsonPropertyName("executablePath")] public string ExecutablePath { get; set; }
        [JsonPropertyName("faceUrl")] public string FaceUrl { get; set; }

        // Growth & Directions
        [JsonPropertyName("PrependGoals")] public string PrependGoals { get; set; }
        [JsonPropertyName("AppendGoals")] public string AppendGoals { get; set; }
        /// <summary>
        /// The JSON key "Runscript" fills RunScriptPath.
        /// </summary>
        [JsonPropertyName("Runscript")] public string RunScriptPath { get; set; }
        [JsonPropertyName("Alliance")] public string Alliance { get; set; }

        // Game Stats
        [JsonPropertyName("title")] public int? TitleId { get; set; }
        /// <summary>
        /// Stats keep the types as sent: hours as double, burn and food as long, minutes as int.
        /// </summary>
        [JsonPropertyName("prestige")] public long? Prestige { get; set; }
        [JsonPropertyName("maintenanceTime")] public long? MaintenanceTime { get; set; }
        [JsonPropertyName("city")] public string City { get; set; }
        [JsonPropertyName("coords")] public string Coords { get; set; }
        [JsonPropertyName("enemies")] public int? Enemies { get; set; }
        [JsonPropertyName("hours_left")] public double? HoursLeft { get; set; }
        [JsonPropertyName("burn_rate")] public long? BurnRate { get; set; }
        [JsonPropertyName("minutes_remaining")] public int? MinutesRemaining { get; set; }
        [JsonPropertyName("food_amount")] public long? FoodAmount { get; set; }
        [JsonPropertyName("onWarLvls")] public double? OnWarLvls { get; set; }
        [JsonPropertyName("totalBurn")] public double? TotalBurn { get; set; }
        [JsonPropertyName("totalRes")] public double? TotalRes { get; set; }

        // --- NESTED STRUCTURES ---
        [JsonPropertyName("items")] public ItemStats Items { get; set; }
        /// <summary>
        /// Lists stay null rather than empty when their key is absent.
        /// </summary>
        [JsonPropertyName("cities")] public List<CityStat> Cities { get; set; }
        [JsonPropertyName("heroes")] public List<HeroStat> Heroes { get; set; }
        [JsonPropertyName("allianceRoster")] public List<AllianceMemberEntry> AllianceRoster { get; set; }

        /// <summary>
        /// Kept as raw JSON under the capitalised key "Data", and null when that key is absent.
        /// </summary>
        [JsonPropertyName("Data")]
        public JsonElement? Data { get; set; } 
    }
}
