/*
 * Writes text from a POST body to a file in one of three folders. The JSON gives filename,
 * content, filetype and destination. Filetype must be csv, json or txt, and the name is cut to its
 * last path segment and given that extension. Destination selects the scripts folder, the folder
 * of the configured executable, or the bot data folder. An existing file is overwritten, and
 * errors become 400, 403 or 500 JSON replies.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Handlers
{
    public class SaveFileHandler : IRouteHandler
    {
        private readonly AppSettings _appSettings;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public SaveFileHandler(AppSettings appSettings, Action<LogLevel, string, string, Exception?> logAction)
        {
            _appSettings = appSettings;
            _logAction = logAction;
        }

        public async Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return ("{\"error\":\"Method not allowed. POST required.\"}", 405, "application/json");
            }

            try
            {
                using var jsonDoc = JsonDocument.Parse(requestBody);
                var json = jsonDoc.RootElement;
                // Missing fields fall back to an empty filename and content, type txt and
                // destination botdata; filetype and destination are lowercased, so "CSV" passes
                // the check below.
                string fileName = json.TryGetProperty("filename", out var fnProp) ? fnProp.GetString() ?? "" : "";
                string content = json.TryGetProperty("content", out var cnProp) ? cnProp.GetString() ?? "" : "";
                string fileType = json.TryGetProperty("filetype", out var ftProp) ? ftProp.GetString()?.ToLower() ?? "txt" : "txt";
                string destination = json.TryGetProperty("destination", out var destProp) ? destProp.GetString()?.ToLower() ?? "botdata" : "botdata";

                string[] allowedFileTypes = { "csv", "json", "txt" };
                if (!Array.Exists(allowedFileTypes, t => t == fileType))
                {
                    return ("{\"error\":\"Invalid filetype. Must be csv, json, or txt.\"}", 400, "application/json");
                }

                // Drops any directory part so the file lands directly in the chosen folder, e.g.
                // "../x/report.csv" becomes "report.csv"; a name ending in a separator becomes
                // empty and is rejected next.
                fileName = System.IO.Path.GetFileName(fileName);
                
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return ("{\"error\":\"Invalid filename.\"}", 400, "application/json");
                }

                // The suffix check is case-sensitive: "data" with type json becomes "data.json",
                // while "Data.JSON" becomes "Data.JSON.json".
                if (!fileName.EndsWith("." + fileType))
                {
                    fileName += "." + fileType;
                }

                string saveDirectory = "";
                if (destination == "scripts")
                {
                    saveDirectory = AppPaths.Scripts;
                }
                else if (destination == "bdp")
                {
                    // For bdp the target is the directory of DefaultExecutablePath, which must
                    // name an existing file.
                    string executablePath = _appSettings.DefaultExecutablePath ?? "";
                    if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                    {
                        return ("{\"error\":\"Bot Default Path (bdp) is missing or invalid in Settings.\"}", 400, "application/json");
                    }
                    saveDirectory = System.IO.Path.GetDirectoryName(executablePath) ?? "";
                }
                else
                {
                    // Any destination other than scripts or bdp, including misspellings, writes
                    // here.
                    saveDirectory = AppPaths.BotData;
                }

                if (!Directory.Exists(saveDirectory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(saveDirectory);
                }

                string filePath = System.IO.Path.Combine(saveDirectory, fileName);
                // Passing false replaces an existing file of the same name, and Encoding.UTF8
                // makes StreamWriter write a byte-order mark first.
                using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    await writer.WriteAsync(content);
                }

                _logAction(LogLevel.Info, $"[API] Saved '{fileName}' to [{destination}] folder.", "SaveFile", null);
                return ("{\"success\":true}", 200, "application/json");
            }
            catch (JsonException)
            {
                return ("{\"error\":\"Invalid JSON payload.\"}", 400, "application/json");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                _logAction(LogLevel.Error, "[API] Permission denied saving file: " + uaEx.Message, "SaveFile", uaEx);
                return ("{\"error\":\"Permission Denied: Botfather does not have Windows rights to write to this folder. Try running Botfather as Administrator, or save to 'botdata' instead.\"}", 403, "application/json");
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, "[API] Failed to save file: " + ex.Message, "SaveFile", ex);
                return (JsonSerializer.Serialize(new { error = "Internal Server Error: " + ex.Message }), 500, "application/json");
            }
        }
    }
}
