/*
 * Routes alert text for a named server to a Discord, Slack or Telegram destination and formats it
 * for that platform. SendNotificationAsync reads the server's configuration from DatabaseManager,
 * picks a destination by channel type with per-alliance overrides, and hands it to
 * DispatchToWebhookAsync. DispatchToWebhookAsync infers the platform from the address itself and
 * converts the message's simple HTML tags. Discord and Slack failures surface as exceptions that
 * the dispatcher catches, while Telegram posts are serialized through one static semaphore with a
 * pause after each. FireStartupTelemetryAsync is a separate path that posts the user name,
 * assembly version and public IP to a fixed Discord webhook.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using MibeFen.Models;
using System.Text.RegularExpressions;
using System.Linq;

namespace MibeFen.Services
{
    public class NotificationService
    {
        private readonly DatabaseManager _dbManager;
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Static, so all instances share one gate: at most one Telegram post, including its pause
        /// afterwards, is in progress at a time.
        /// </summary>
        private static readonly SemaphoreSlim _telegramThrottle = new SemaphoreSlim(1, 1);

        public NotificationService(DatabaseManager dbManager)
        {
            _dbManager = dbManager;
        }

        /// <summary>
        /// Never throws for missing configuration. An unknown server, an unmatched channel type or
        /// a blank address only logs a warning and returns. Channel names match case-insensitively,
        /// and "ScoutReports" and "WorldChat" are accepted as aliases.
        /// </summary>
        public async Task SendNotificationAsync(string serverName, string channelType, string message, string? title = null, string alliance = "")
        {
            var config = _dbManager.GetServerConfig(serverName);
            if (config == null)
            {
                FileLogger.Log(LogLevel.Warning, $"[NotificationService] Dropped alert. No server configuration found for '{serverName}'.", "C2");
                return;
            }

            // Resolve the correct routing URL based on the channel type and alliance override
            var targetAddress = string.Empty;

            if (channelType.Equals("Defense", StringComparison.OrdinalIgnoreCase))
            {
                // First, check if the alliance has an override
                if (!string.IsNullOrWhiteSpace(alliance) && alliance != "Unknown" && alliance != "-UNALLIED-")
                {
                    // Alliance names match case-insensitively; "Unknown" and "-UNALLIED-" count as
                    // no alliance and skip this lookup. The override is used only when the
                    // alliance's defense address is non-blank.
                    var allyConfig = _dbManager.GetAllianceConfigs(serverName).FirstOrDefault(a => a.AllianceName.Equals(alliance, StringComparison.OrdinalIgnoreCase));
            if (allyConfig != null && !string.IsNullOrWhiteSpace(allyConfig.DefenseReportWebhook))
                    {
                        targetAddress = allyConfig.DefenseReportWebhook ?? "";
                    }
                }
                
                // Fallback to the global server config if the ally has no override
                if (string.IsNullOrWhiteSpace(targetAddress))
                {
                    // For example, alliance "Red" with a blank defense address, or no stored
                    // config, falls through to the server-wide defense address.
                    targetAddress = config.DefenseReportWebhook ?? "";
                }
            }
            else if (channelType.Equals("Scout", StringComparison.OrdinalIgnoreCase) || channelType.Equals("ScoutReports", StringComparison.OrdinalIgnoreCase))
            {
                targetAddress = config.ScoutReportWebhook ?? "";
            }
            else if (channelType.Equals("World", StringComparison.OrdinalIgnoreCase) || channelType.Equals("WorldChat", StringComparison.OrdinalIgnoreCase))
            {
                targetAddress = config.WorldChatWebhook ?? "";
            }
            else if (channelType.Equals("Alliance", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(alliance) && alliance != "Unknown" && alliance != "-UNALLIED-")
            {
                // Alliance chat has no server-wide fallback; without a matching alliance the
                // address stays empty and the message is dropped below.
                var allyConfig = _dbManager.GetAllianceConfigs(serverName).FirstOrDefault(a => a.AllianceName.Equals(alliance, StringComparison.OrdinalIgnoreCase));
                if (allyConfig != null)
                {
                    targetAddress = allyConfig.AllianceChatWebhook ?? "";
                }
            }
            // Also reached for any channel type not handled above, since targetAddress starts
            // empty.
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                FileLogger.Log(LogLevel.Warning, $"[NotificationService] Dropped message for [{serverName}]. Reason: No Webhook/ChatID configured for channel '{channelType}'. (Alliance context: {alliance})", "C2");
                return;
            }
            await DispatchToWebhookAsync(targetAddress, message, serverName, title);
        }

        /// <summary>
        /// Public, so callers can also dispatch to a raw address; serverName is used only to find a
        /// per-server Telegram token. Settings and server config are loaded again on every call.
        /// </summary>
        public async Task DispatchToWebhookAsync(string targetAddress, string message, string serverName, string? title = null)
        {
            var appSettings = SettingsManager.Load(_dbManager);
            var serverConfig = _dbManager.GetServerConfig(serverName);
            string protocol = "Discord";
            
            // Detection is by substring, in this order: Discord, then Slack, then a chat ID that
            // starts with "-" or contains only digits and hyphens, which makes it Telegram. Any
            // other address keeps the Discord default. An empty string also passes the All check
            // and is treated as Telegram.
            if (targetAddress.IndexOf("discord.com", StringComparison.OrdinalIgnoreCase) >= 0) protocol = "Discord";
            else if (targetAddress.IndexOf("slack.com", StringComparison.OrdinalIgnoreCase) >= 0) protocol = "Slack";
            else if (targetAddress.StartsWith("-") || targetAddress.All(c => char.IsDigit(c) || c == '-')) protocol = "Telegram";
            
            FileLogger.Log(LogLevel.Debug, $"[Debug] DispatchToWebhook FIRED. Target: {targetAddress} | Auto-Detected Protocol: {protocol}", "NotificationService");
            
            try
            {
                if (protocol.Equals("Discord", StringComparison.OrdinalIgnoreCase))
                {
                    // Messages are written with HTML-style tags; for Discord, <b>x</b> becomes
                    // **x** and <i>x</i> becomes *x*.
                    string discordMsg = message.Replace("<b>", "**").Replace("</b>", "**").Replace("<i>", "*").Replace("</i>", "*");
                    // Anchors with a quoted href become markdown links, e.g. <a href="u">text</a>
                    // becomes [text](u); any other tag passes through unchanged.
                    discordMsg = Regex.Replace(discordMsg, @"<a\s+href=[""']([^""']+)[""'][^>]*>(.*?)</a>", "[$2]($1)", RegexOptions.IgnoreCase);
                    await SendDiscordAsync(targetAddress, discordMsg, title);
                }
                else if (protocol.Equals("Telegram", StringComparison.OrdinalIgnoreCase))
                {
                    // Collapsing &amp; first and then escaping every & leaves each ampersand
                    // escaped exactly once. "A &amp; B" and "A & B" both become "A &amp; B", and
                    // SendTelegramAsync keeps that result.
                    string tgMessage = message.Replace("&amp;", "&");
                    tgMessage = tgMessage.Replace("&", "&amp;");

                    // A per-server token takes precedence over the app-wide one; if both are
                    // blank, SendTelegramAsync returns without sending anything.
                    string? tg_token = string.IsNullOrWhiteSpace(serverConfig?.TelegramToken) ? appSettings?.TelegramBotToken : serverConfig?.TelegramToken;
                    await SendTelegramAsync(tg_token ?? "", targetAddress, tgMessage, title);
                }
                else if (protocol.Equals("Slack", StringComparison.OrdinalIgnoreCase))
                {
                    // Slack receives the message with its HTML tags unchanged.
                    await SendSlackAsync(targetAddress, message, title);
                }
                else
                {
                    FileLogger.Log(LogLevel.Warning, $"[C2] Unrecognized Protocol '{protocol}'. Message dropped.", "NotificationService");
                }
            }
            catch (Exception ex)
            {
                // Only Discord and Slack errors arrive here as exceptions; Telegram HTTP errors
                // are logged inside SendTelegramAsync and do not throw.
                FileLogger.Log(LogLevel.Error, $"[C2] Failed to dispatch {protocol} alert: {ex.Message}", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Best-effort: failures of the IP lookup or of the post are absorbed or logged and never
        /// propagate to the caller.
        /// </summary>
        public async Task FireStartupTelemetryAsync(string verifiedUserName)
        {
            string statusWebhook = "https://discord.com/api/webhooks/WEBHOOK_ID_PLACEHOLDER/WEBHOOK_TOKEN_PLACEHOLDER";
            
            string? assemblyVersionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            // Uses a fixed version string when the assembly carries no version.
            string version = assemblyVersionStr ?? "1.1.6.0";
                
            string ip = "Unknown IP";
            
            try 
            { 
                // The 5-second token bounds only the IP lookup; any failure there, including a
                // timeout, leaves the marker "IP_FETCH_FAILED" in the message.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var httpResponseMessage = await _httpClient.GetAsync("https://api.ipify.org", cts.Token);
                ip = await httpResponseMessage.Content.ReadAsStringAsync(); 
            } 
            catch { ip = "IP_FETCH_FAILED"; }

            string msg = $"**{verifiedUserName}** is running Botfather **v{version}** from `{ip}`";
            
            try { await SendDiscordAsync(statusWebhook, msg, "🟢 Omni-Net Node Online"); } 
            catch (Exception ex) { FileLogger.Log(LogLevel.Warning, $"Failed to send startup telemetry: {ex.Message}", "NotificationService"); }
        }

        private async Task SendDiscordAsync(string webhookUrl, string message, string? title)
        {
            // A title is prepended as a bold first line in Discord markdown.
            var payload = new { content = string.IsNullOrWhiteSpace(title) ? message : $"**{title}**\n{message}" };
            var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync(webhookUrl, jsonContent);
            if (!response.IsSuccessStatusCode)
            {
                var errorText = await response.Content.ReadAsStringAsync();
                // Throws with the status and response body so DispatchToWebhookAsync's catch logs
                // the details.
                throw new Exception($"Discord API Error ({response.StatusCode}): {errorText}");
            }
        }

        private async Task SendTelegramAsync(string token, string chatId, string message, string? title)
        {
            // Returns before the semaphore is taken, so a missing token neither sends a message
            // nor delays other Telegram posts.
            if (string.IsNullOrWhiteSpace(token)) return;

            string safeMessage = message.Replace("&", "&amp;").Replace("&amp;amp;", "&amp;");
            string formattedMessage = string.IsNullOrWhiteSpace(title) ? safeMessage : $"<b>{title}</b>\n{safeMessage}";
            string url = $"https://api.telegram.org/bot{token}/sendMessage";
            
            // With parse_mode HTML, the bold title and any <b>, <i> or <a> tags in the message
            // render as formatting.
            var payload = new { chat_id = chatId, text = formattedMessage, parse_mode = "HTML", disable_web_page_preview = true };
            string jsonString = JsonSerializer.Serialize(payload);
            var httpContent = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // The gate is held across both the post and the 3.5-second delay, so the starts of
            // consecutive Telegram posts are at least 3.5 seconds apart across all instances.
            await _telegramThrottle.WaitAsync();
            try 
            {     
                var response = await _httpClient.PostAsync(url, httpContent);
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    FileLogger.Log(LogLevel.Error, $"[Telegram Error] {errorText}", "NotificationService");
                }
                await Task.Delay(3500);
            }
            finally { _telegramThrottle.Release(); }
        }

        private async Task SendSlackAsync(string webhookUrl, string message, string? title)
        {
            // Slack marks bold with single asterisks, so the title uses *title* rather than
            // Discord's double form.
            var payload = new { text = string.IsNullOrWhiteSpace(title) ? message : $"*{title}*\n{message}" };
            var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync(webhookUrl, jsonContent);
            if (!response.IsSuccessStatusCode)
            {
                var errorText = await response.Content.ReadAsStringAsync();
                throw new Exception($"Slack API Error ({response.StatusCode}): {errorText}");
            }
        }
    }
}
