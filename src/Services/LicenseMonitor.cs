/*
 * Periodically re-checks the stored license key against a licensing endpoint and keeps the static
 * verified user name and module set on MainForm in step with the server's answer. Start arms a
 * timer whose callback runs PerformHeartbeatAsync. A successful response overwrites the user name
 * and replaces the module set, an Unauthorized response clears both through RevokeClearance, and
 * any other status leaves them untouched. Stop pauses the timer and Dispose releases it, and both
 * do nothing if Start was never called.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MibeFen.Models;
using MibeFen.Plugins;

namespace MibeFen.Services
{
    public class LicenseMonitor : IDisposable
    {
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Log sink that takes a level, a message, a source tag and an optional exception; every
        /// call here passes "LicenseMonitor" and no exception.
        /// </summary>
        private readonly Action<LogLevel, string, string, Exception?> _logAction;
        private Timer? _heartbeatTimer;

        // Pings the server every 15 minutes to verify the key is still valid and not revoked
        private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Static, so every instance and every heartbeat reuse one client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public LicenseMonitor(AppSettings appSettings, Action<LogLevel, string, string, Exception?> logAction)
        {
            _appSettings = appSettings;
            _logAction = logAction;
        }

        public void Start()
        {
            // Both the due time and the period are the interval, so the first check runs 15
            // minutes after Start, not immediately.
            _heartbeatTimer = new Timer(async _ => await PerformHeartbeatAsync(), null, _checkInterval, _checkInterval);
            _logAction(LogLevel.Info, "[Security] License Heartbeat monitor started.", "LicenseMonitor", null);
        }

        private async Task PerformHeartbeatAsync()
        {
            // Heartbeats do nothing until a user name is already verified and a key is set. Once
            // RevokeClearance blanks the name, later ticks return here, so this class never
            // restores clearance on its own.
            if (string.IsNullOrWhiteSpace(MainForm.VerifiedUserName) || string.IsNullOrWhiteSpace(_appSettings.NEATOKey)) return;

            try
            {
                string fetchUrl = $"https://licensing.example/wp-json/licensing/v1/verify?neatokey={_appSettings.NEATOKey}";
                var response = await _httpClient.GetAsync(fetchUrl);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    using var document = JsonDocument.Parse(json);
                    var root = document.RootElement;
                    
                    // A missing property leaves the current value as it is; a JSON null user name
                    // becomes an empty string.
                    if (root.TryGetProperty("username", out var usernameElement))
                        MainForm.VerifiedUserName = usernameElement.GetString() ?? "";

                    if (root.TryGetProperty("Modules", out var modulesElement))
                    {
                        string modulesString = modulesElement.GetString() ?? "";
                        // The set is cleared before refilling, so modules absent from the new
                        // comma list are dropped; entries are trimmed and lowercased, e.g.
                        // ",Scout,,Defense" yields "scout" and "defense".
                        MainForm.VerifiedModules.Clear();
                        var parsedModules = modulesString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var m in parsedModules) MainForm.VerifiedModules.Add(m.Trim().ToLower());
                    }

                    _logAction(LogLevel.Debug, "[Security] License Heartbeat OK. Clearances Active.", "LicenseMonitor", null);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Only a 401 status revokes clearance; other non-success statuses fall through
                    // with no log and no change.
                    _logAction(LogLevel.Warning, "[Security] LICENSE REVOKED: IP mismatch or key wiped by server.", "LicenseMonitor", null);
                    RevokeClearance();
                }
            }
            catch (Exception ex)
            {
                // Don't log scary errors if the app is just offline, but let them know if the ping fails
                _logAction(LogLevel.Warning, $"[Security] Heartbeat ping failed to reach Omni-Net: {ex.Message}", "LicenseMonitor", null);
            }
        }

        private void RevokeClearance()
        {
            // Clears the verified user name and module clearances held in memory
            MainForm.VerifiedUserName = "";
            MainForm.VerifiedModules.Clear();
            _logAction(LogLevel.Warning, "[Security] Premium features locked. Waiting for valid IP/Key match...", "LicenseMonitor", null);
        }

        /// <summary>
        /// An infinite due time halts further callbacks without releasing the timer; Start builds a
        /// new timer rather than resuming this one.
        /// </summary>
        public void Stop() => _heartbeatTimer?.Change(Timeout.Infinite, 0);
        public void Dispose() => _heartbeatTimer?.Dispose();
    }
}
