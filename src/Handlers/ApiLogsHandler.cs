/*
 * Exposes the in-memory log buffer and lets clients change the log level. Any non-POST request
 * returns the buffered logs with the current level. A POST with a numeric level updates the
 * running AppSettings, FileLogger.MinimumLogLevel and the stored settings file, then logs the
 * change; a POST without a usable level, or one that throws, gets 400.
 */
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;
using MibeFen.Services;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class ApiLogsHandler : IRouteHandler
    {
        private readonly AppSettings _appSettings;

        public ApiLogsHandler(AppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod == "POST")
            {
                try
                {
                    using var doc = JsonDocument.Parse(requestBody);
                    if (doc.RootElement.TryGetProperty("level", out var lvl))
                    {
                        // GetInt32 throws for a non-integer level, e.g. "3" as a string, which the
                        // empty catch turns into 400.
                        int newLevel = lvl.GetInt32();
                        _appSettings.LogLevelToStore = newLevel;
                        FileLogger.MinimumLogLevel = newLevel;
                        
                        // The settings are reloaded from disk and only the level is changed before
                        // saving, so the other stored values are written back as loaded rather
                        // than from _appSettings.
                        var diskSettings = SettingsManager.Load();
                        diskSettings.LogLevelToStore = newLevel;
                        SettingsManager.Save(diskSettings);
                        
                        LogBuffer.AddLog($"[Info] [System] Live console log level changed to {newLevel}.");
                        return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                    }
                }
                catch { }
                return Task.FromResult(("{\"error\":\"Bad Request\"}", 400, "application/json"));
            }

            var retData = new
            {
                logs = LogBuffer.GetLogs(),
                currentLevel = _appSettings.LogLevelToStore
            };

            return Task.FromResult((JsonSerializer.Serialize(retData), 200, "application/json"));
        }
    }
}
