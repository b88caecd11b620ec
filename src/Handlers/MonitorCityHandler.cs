using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class MonitorCityHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;
        private readonly AppSettings _appSettings;
        private readonly Action<LogLevel, string, string, Exception> _logAction;

        public MonitorCityHandler(DatabaseManager db, AppSettings appSettings, Action<LogLevel, string, string, Exception> logAction)
        {
            _db = db;
            _appSettings = appSettings;
            _logAction = logAction;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            string server = context.Request.QueryString["server"] ?? "";
            string email = context.Request.QueryString["email"] ?? "";
            string lordName = context.Request.QueryString["lordName"] ?? "";
            string neatOkey = context.Request.QueryString["neatokey"] ?? "";
            
            if (context.Request.HttpMethod == "POST" && !string.IsNullOrWhiteSpace(requestBody))
            {
                try 
                {
                    using var doc = JsonDocument.Parse(requestBody);
                    if (doc.RootElement.TryGetProperty("server", out var sProp)) server = sProp.GetString() ?? server;
                    if (doc.RootElement.TryGetProperty("email", out var eProp)) email = eProp.GetString() ?? email;
                    if (doc.RootElement.TryGetProperty("lordName", out var lProp)) lordName = lProp.GetString() ?? lordName;
                }
                catch {}
            }
            
            if (string.IsNullOrWhiteSpace(server)) return Task.FromResult(("// Error: Missing server parameter.", 400, "text/plain; charset=utf-8"));

            ProcessEntry? targetAccount = null;

            if (!string.IsNullOrWhiteSpace(email)) { targetAccount = _db.GetAccount(server, email); }
            else if (!string.IsNullOrWhiteSpace(lordName)) { targetAccount = _db.GetAccountByLordName(server, lordName); if (targetAccount != null) email = targetAccount.Email; }

            if (targetAccount == null)
            {
                _logAction(LogLevel.Warning, $"[MonitorCity] Denied request for {lordName} on {server}. Account not in Tactical Roster.", "TcpListener", null);
                return Task.FromResult(("// Error: Account not found in Database.", 403, "text/plain; charset=utf-8"));
            }

            bool hasLicense = !string.IsNullOrWhiteSpace(MainForm.VerifiedUserName);
            bool neatoKeyValid = string.IsNullOrWhiteSpace(_appSettings.NEATOKey) || neatOkey.Equals(_appSettings.NEATOKey, StringComparison.OrdinalIgnoreCase);
            if (!hasLicense || !neatoKeyValid) return Task.FromResult(("// Error: Invalid License or NEATOKey.", 403, "text/plain; charset=utf-8"));

            var sb = new StringBuilder();
            string scriptDir = AppPaths.Scripts;

            string currentLordName = targetAccount.Lordname ?? "N/A";
            string currentAlliance = targetAccount.Alliance ?? "-UNALLIED-";
            
            bool isServerBoss = false;
            bool isAllianceBoss = false;

            try {
                var serverConfig = _db.GetServerConfig(server);
                if (currentLordName != "N/A") {
                    isServerBoss = string.Equals(serverConfig?.ServerBoss, currentLordName, StringComparison.OrdinalIgnoreCase);
                    var allianceConfig = _db.GetAllianceConfigs(server).FirstOrDefault(ac => string.Equals(ac.AllianceName, currentAlliance, StringComparison.Ordinal));
                    if (allianceConfig != null) isAllianceBoss = string.Equals(allianceConfig.AllianceBoss, currentLordName, StringComparison.OrdinalIgnoreCase);
                }
            } catch (Exception ex) { _logAction(LogLevel.Warning, $"[MonitorCity] Config pull failed: {ex.Message}", "TcpListener", null); }

            int m_Map = MainForm.VerifiedModules.Contains("map") ? 1 : 0;
            int m_Reports = MainForm.VerifiedModules.Contains("reports") ? 1 : 0;
            int m_Comms = MainForm.VerifiedModules.Contains("communication") ? 1 : 0;
            int m_Market = MainForm.VerifiedModules.Contains("market") ? 1 : 0;
            int m_Commands = MainForm.VerifiedModules.Contains("commands") ? 1 : 0;
            int m_SBoss = isServerBoss ? 1 : 0;
            int m_ABoss = isAllianceBoss ? 1 : 0;

            var serverSettings = _db.GetServerConfig(server);
            long lastMaintenance = serverSettings.LastMaintenanceTime.HasValue 
                ? new DateTimeOffset(serverSettings.LastMaintenanceTime.Value).ToUnixTimeMilliseconds() 
                : 0;

            string botVer = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            string botfatherUrl = $"http://{context.Request.Url!.Authority}/";

            string headerBlock = $"{Environment.NewLine}// --- BOTFATHER C2 (MONITOR CITY) ---{Environment.NewLine}";
            string warReports = isAllianceBoss ? "Settings.warReports=1" : "";
            headerBlock += "// ---------------------------------" + Environment.NewLine;
            headerBlock += "//all call scripts need to start with a dummy variable to sacrifice to the neatbot gods." + Environment.NewLine;
            headerBlock += "dummy=1" + Environment.NewLine;
            headerBlock += $"(Botfather_Map={m_Map})+(Botfather_Reports={m_Reports})+(Botfather_Communication={m_Comms})+(Botfather_Market={m_Market})+(Botfather_Commands={m_Commands})+";
            headerBlock += $"(serverBoss={m_SBoss})+(allianceBoss={m_ABoss})+(lastMaintenance={lastMaintenance})+";
            headerBlock += $"(Botfather_Version=\"{botVer}\")+(botfather=\"{botfatherUrl}\")+(scripts=\"{botfatherUrl}scripts/\")" + Environment.NewLine;
            headerBlock += warReports + Environment.NewLine;
            headerBlock += "// ---------------------------------" + Environment.NewLine;

            string LoadScript(string fileName) {
                if (!Directory.Exists(scriptDir)) Directory.CreateDirectory(scriptDir);
                string filePath = Path.Combine(scriptDir, fileName);
                if (!File.Exists(filePath)) {
                    var asm = Assembly.GetExecutingAssembly();
                    string? resName = asm.GetManifestResourceNames().FirstOrDefault(r => r.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (resName != null) {
                        using var stream = asm.GetManifestResourceStream(resName)!;
                        using var reader = new StreamReader(stream);
                        File.WriteAllText(filePath, reader.ReadToEnd());
                    } else File.WriteAllText(filePath, $"// Missing Script Module: {fileName}\r\n");
                }
                return File.ReadAllText(filePath) + Environment.NewLine;
            }

            LoadScript("updateState.txt");
            LoadScript("updatePrestige.txt");
            LoadScript("updateMarket.txt");
            LoadScript("updateTile.txt");
            LoadScript("updateMapRadius.txt");
            LoadScript("updateHeroes.txt");
            LoadScript("marketBuy.txt");
            LoadScript("marketSell.txt");
            LoadScript("marketEmergencyBuy.txt");
            LoadScript("marketEmergencySell.txt");

            sb.Append(headerBlock);
            sb.Append(LoadScript("autopilotMonitorCity.txt"));

            _logAction(LogLevel.Info, $"[MonitorCity] served custom monitor city script to [{server}] {currentLordName}.", "TcpListener", null);
            return Task.FromResult((sb.ToString(), 200, "text/plain; charset=utf-8"));
        }
    }
}
