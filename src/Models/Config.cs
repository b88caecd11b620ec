using System;
using System.Text.Json.Serialization;

namespace MibeFen.Models
{
    /// <summary>
    /// Every field is nullable, so an unset webhook, token or URL stays null rather than empty.
    /// </summary>
    public class ServerConfig
    {
        public string? ServerBoss { get; set; }

        public string? WorldChatWebhook { get; set; }

        public string? ScoutReportWebhook { get; set; }

        public string? DefenseReportWebhook { get; set; }

        public string? ScoutSheetUrl { get; set; }

        public string? TelegramToken { get; set; }

        public DateTime? LastMaintenanceTime { get; set; }
    }

    public class AllianceConfig
    {
        public string AllianceName { get; set; } = "";

        public string? AllianceBoss { get; set; }

        public string? AllianceChatWebhook { get; set; }

        public string? DefenseReportWebhook { get; set; }
    }

    public class ServerHero
    {
        public int Rank { get; set; }

        public string HeroName { get; set; } = "";

        public int Level { get; set; }

        public int Pol { get; set; }

        public int Atk { get; set; }

        public int Intel { get; set; }

        public string OwnerName { get; set; } = "";

        public string Alliance { get; set; } = "";

        /// <summary>
        /// Relation defaults to the text "None" rather than null, so unset heroes still compare as
        /// a string.
        /// </summary>
        public string Relation { get; set; } = "None";
    }
}
