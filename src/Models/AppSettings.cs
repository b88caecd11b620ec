using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using MibeFen.Services;

namespace MibeFen.Models
{
    public class WindowLayout
    {
        public int State { get; set; }
        public int X { get; set; } = -1;
        public int Y { get; set; } = -1;
        public int Width { get; set; } = 1000;
        public int Height { get; set; } = 700;
        public string CustomData { get; set; } = "";
    }

    public class AppSettings
    {
        /// <summary>
        /// Every new instance starts with this Id, so freshly built settings all share one
        /// identity.
        /// </summary>
        public const long DEFAULT_SETTINGS_ID = 1;
        public long Id { get; set; } = DEFAULT_SETTINGS_ID;
        public bool DefaultKeepAliveForNew { get; set; } = true;
        public int DefaultSortOrderForNew { get; set; } = 999;
        public string FlashDataPath { get; set; } = "";
        public int MonitoringIntervalSeconds { get; set; } = 15;
        public bool EnableAutoStart { get; set; } = true;
        public bool EnableAutoStop { get; set; } = true;
        public bool EnableFileLogging { get; set; } = true;
        public int LogLevelToStore { get; set; } = 1;
        public int AutoStopMinutes { get; set; } = 60;
        /// <summary>
        /// Units differ by name: LaunchDelayMs is milliseconds, the cooldowns are seconds and
        /// AutoStopMinutes is minutes.
        /// </summary>
        public int LaunchDelayMs { get; set; } = 1000;
        public int ProcessCooldownSeconds { get; set; } = 5;
        public int ProxyCooldownSeconds { get; set; } = 12;
        public string? DefaultExecutablePath { get; set; } = null;
        public string? GlobalAdditionalArguments { get; set; } = null;
        public string? NEATOKey { get; set; } = null;
        public bool EnableBetaUpdates { get; set; } = false;
        public string UpdateServerUrl { get; set; } = "http://localhost:8099/";
        public bool HasDonated { get; set; } = false;
        public bool EnableDailyReboot { get; set; } = false;
        /// <summary>
        /// Kept as 24-hour "HH:mm" text, like the default "04:00", rather than as a TimeSpan.
        /// </summary>
        public string DailyRebootTime { get; set; } = "04:00";
        public DateTime? LastFlashSync { get; set; }
        public bool UseAutopilot { get; set; } = false;
        public bool UseMonitorScript { get; set; } = false;
        public bool DisableTaskbarFlashing { get; set; } = false;
        public bool StartWithWindows { get; set; } = false;
        public bool EnableKeepAliveTask { get; set; } = true;
        public bool EnableAutoAddAccounts { get; set; } = false;
        public bool AlwaysUseLatestAutopilot { get; set; } = true;
        /// <summary>
        /// Width and height in one "WIDTHxHEIGHT" string, for example "1280x720".
        /// </summary>
        public string RescueResolution { get; set; } = "1280x720";

        /// <summary>
        /// Position defaults are -1 rather than 0, so a real top-left position can be told apart
        /// from the default.
        /// </summary>
        public int WindowX { get; set; } = -1;
        public int WindowY { get; set; } = -1;
        public int WindowWidth { get; set; } = 1200;
        public int WindowHeight { get; set; } = 800;
        public bool IsMaximized { get; set; } = false;

        /// <summary>
        /// Layouts are keyed by a string, and a form with no entry has no saved layout.
        /// </summary>
        public Dictionary<string, WindowLayout> FormLayouts { get; set; } = new Dictionary<string, WindowLayout>();

        public string C2Protocol { get; set; } = "Discord";
        public string TelegramBotToken { get; set; } = "";
        public int ReportEngineCooldownMinutes { get; set; } = 60;
        public int ReportEngineMaxFailures { get; set; } = 10;

        public string LastExtractedVersion { get; set; } = "0.0.0.0";
    }
}
