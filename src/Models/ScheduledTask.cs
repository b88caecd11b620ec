using System;
using System.Text.Json.Serialization;

namespace MibeFen.Models
{
    public class ScheduledTask
    {
        public int Id { get; set; }

        public string Server { get; set; } = "";

        public string TargetScope { get; set; } = "ANY";

        public string Action { get; set; } = "";

        public string? Payload { get; set; }

        public int IntervalMinutes { get; set; }

        /// <summary>
        /// When unset, NextRunTime is DateTime.MinValue, which is earlier than any real time.
        /// IsActive is an int, not a bool.
        /// </summary>
        public DateTime NextRunTime { get; set; }

        public int IsActive { get; set; }
    }
}
