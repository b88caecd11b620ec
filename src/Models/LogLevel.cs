namespace MibeFen.Models
{
    /// <summary>Severity of a log line; the numbers are what AppSettings.LogLevelToStore and FileLogger.MinimumLogLevel store.</summary>
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        None = 4
    }
}
