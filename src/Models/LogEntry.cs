using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace MibeFen.Models
{
    public class LogEntry
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Level { get; set; } = "INFO";
        public string Source { get; set; } = "Application";
        public string Message { get; set; } = string.Empty;
        public string? ExceptionDetails { get; set; }

        /// <summary>
        /// The parameterless form keeps the defaults. Timestamp uses local DateTime.Now, so stored
        /// times follow the machine's time zone.
        /// </summary>
        public LogEntry() { }
        public LogEntry(string message, string level = "INFO", string source = "Application", string? exceptionDetails = null)
        {
            Message = message;
            Level = level;
            Source = source;
            ExceptionDetails = exceptionDetails;
            Timestamp = DateTime.Now;
        }
    }
}
