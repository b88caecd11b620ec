/*
 * Runs a local HTTP server on port 8025. Each request goes to a registered route handler, a
 * license gate for some POSTs, or built-in serving of pages, scripts, data files and images. Pages
 * and images missing on disk come from embedded resources. Start binds with a series of fallback
 * prefix sets and launches a background loop. The loop awaits each request and hands it to
 * ProcessRequestAsync, whose finally block writes and closes the response. Stop cancels the loop,
 * closes the listener and waits briefly; Dispose calls Stop first. Successful POSTs outside /api/
 * raise OnMessageReceived, and this class's own log messages pass through a level filter in
 * SafeLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MibeFen.Handlers;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>
    /// Owns one HttpListener at a time plus its background loop. Start must run before anything is
    /// served, and Stop or Dispose end the loop. Handler instances are built once in the
    /// constructor and shared by every request.
    /// </summary>
    public class TcpRequestListenerService : IDisposable
    {
        /// <summary>
        /// Replaced on every bind attempt in Start. The instance created in the constructor keeps
        /// Stop and Dispose from seeing null before Start has run.
        /// </summary>
        private HttpListener _listener;
        private readonly DatabaseManager _dbManager;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Takes level, message, category and an optional exception. Handlers receive it directly,
        /// while this class sends its own messages through SafeLog so they pass the level filter.
        /// </summary>
        private readonly Action<LogLevel, string, string, Exception> _logAction;
        /// <summary>
        /// Held after its null check; the same delegate is handed to the /api/start handler in the
        /// constructor.
        /// </summary>
        private readonly Action<string, string> _onLaunchRequested;
        /// <summary>
        /// Created by each successful Start. Its token ends ListenerLoop, and Stop cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// The running ListenerLoop task, which Stop waits on for a bounded time and Dispose
        /// disposes once it has completed.
        /// </summary>
        private Task _listenerTask;
        /// <summary>
        /// Raised after a POST outside /api/ returns status 200. It runs on the listener's
        /// background task, not on the thread that called Start.
        /// </summary>
        public Action OnMessageReceived { get; set; }

        /// <summary>
        /// Maps a route prefix to its handler, with keys compared case-insensitively. Add throws on
        /// a duplicate key, so registering the same path twice, even in another case, fails the
        /// constructor. ProcessRequestAsync picks the longest key that equals the path or is
        /// followed by a slash.
        /// </summary>
        private readonly Dictionary<string, IRouteHandler> _handlers = new Dictionary<string, IRouteHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Throws ArgumentNullException for a null in any of the four dependencies. It then builds
        /// every handler up front, sharing the same database manager, settings and log delegate
        /// among them.
        /// </summary>
        public TcpRequestListenerService(DatabaseManager dbManager, AppSettings appSettings, Action<LogLevel, string, string, Exception> logAction, Action<string, string> onLaunchRequested)
        {
            _dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _logAction = logAction ?? throw new ArgumentNullException(nameof(logAction));
            _onLaunchRequested = onLaunchRequested ?? throw new ArgumentNullException(nameof(onLaunchRequested));
            _listener = new HttpListener();

            // Register API Handlers
            _handlers.Add("/autopilot", new AutopilotHandler());
            _handlers.Add("/monitorcity", new MonitorCityHandler(_dbManager, _appSettings, _logAction));
            _handlers.Add("/accountinfo", new AccountInfoHandler(_dbManager));
            _handlers.Add("/diplomacy", new DiplomacyHandler(_dbManager, _logAction));
            _handlers.Add("/maintenance", new MaintenanceHandler(_dbManager, _logAction));
            // The three /commands routes are separate keys, and longest-first matching sends each
            // to its own handler. A POST to any of them is checked against the commands module.
            _handlers.Add("/commands/fetch", new CommandsFetchHandler(_dbManager, _logAction));
            _handlers.Add("/commands/status", new CommandsStatusHandler(_dbManager, _logAction));
            _handlers.Add("/commands/submit", new CommandsSubmitHandler(_dbManager, _logAction));
            _handlers.Add("/market", new MarketHandler(_dbManager));
            // /market/stats outranks /market because longer keys are tried first. For example,
            // /market/stats/today reaches the stats handler while /market/today reaches the market
            // handler.
            _handlers.Add("/market/stats", new MarketStatsHandler(_dbManager, _logAction));
            _handlers.Add("/map", new MapHandler(_dbManager, _logAction));
            _handlers.Add("/map/targets", new MapTargetsHandler(_dbManager));
            _handlers.Add("/prestige", new PrestigeHandler(_dbManager, _logAction));
            _handlers.Add("/reports", new ReportsHandler(_dbManager, _appSettings));
            _handlers.Add("/reports/share", new ReportsShareHandler(_appSettings, _logAction));
            _handlers.Add("/reports/favorite", new ReportsFavoriteHandler(_dbManager));
            _handlers.Add("/sendmessage", new SendMessageHandler(_dbManager, _logAction));
            _handlers.Add("/update", new UpdateHandler(_dbManager));

            // Register Dashboard Native Endpoints
            _handlers.Add("/pokeneato", new PokeNeatoHandler(_dbManager, _logAction));
            // Routes whose first segment is ui, api, update, pokeneato or cron skip the POST
            // license check in ProcessRequestAsync.
            _handlers.Add("/ui/dashboard", new UIDashboardHandler(_dbManager, _logAction));
            _handlers.Add("/api/dashboard", new ApiDashboardHandler(_dbManager));
            _handlers.Add("/api/reports", new ApiReportsHandler(_dbManager));
            _handlers.Add("/api/cron", new CronHandler(_dbManager));
            // /api/cron/update wins over /api/cron for the same longest-first reason.
            _handlers.Add("/api/cron/update", new ApiCronUpdateHandler(_dbManager));
            _handlers.Add("/api/logs", new ApiLogsHandler(_appSettings)); 
            _handlers.Add("/api/servers", new ApiServersHandler(_dbManager));
            _handlers.Add("/api/heroes", new ApiHeroesHandler(_dbManager));
            _handlers.Add("/api/settings", new ApiSettingsHandler(_appSettings));
            _handlers.Add("/api/proxies", new ApiProxiesHandler(_dbManager));
            _handlers.Add("/api/account/details", new ApiAccountDetailsHandler(_dbManager));
            _handlers.Add("/api/c2", new ApiC2Handler(_dbManager));
            _handlers.Add("/api/start", new ApiStartHandler(_dbManager, onLaunchRequested)); // Launch brain buttons
            _handlers.Add("/api/mapdata", new ApiMapDataHandler(_dbManager));
            _handlers.Add("/api/scouttargets", new ApiScoutTargetsHandler(_dbManager));
            _handlers.Add("/api/failedscouts", new ApiFailedScoutsHandler(_dbManager));
            _handlers.Add("/api/accounts", new ApiAccountsHandler(_dbManager));
            _handlers.Add("/api/wanted/add", new ApiWantedHandler(_dbManager, _logAction));
            _handlers.Add("/api/wanted/remove", new ApiRemoveWantedHandler(_dbManager, _logAction));
            _handlers.Add("/api/wanted/list", new ApiWantedListHandler(_dbManager));
            _handlers.Add("/api/focus", new ApiFocusHandler(_dbManager));
            _handlers.Add("/api/accounts/delete", new ApiAccountsDeleteHandler(_dbManager));
            _handlers.Add("/api/commands/purge", new ApiCommandsPurgeHandler(_dbManager));
            _handlers.Add("/api/commands/queue", new CommandsQueueHandler(_dbManager));
            _handlers.Add("/api/main/accounts/save", new ApiAccountSaveHandler(_dbManager));
            _handlers.Add("/api/main/accounts/delete", new ApiMainAccountsDeleteHandler(_dbManager));
            _handlers.Add("/api/stop", new ApiStopHandler(_dbManager, _logAction));

            // Registered under the /api prefix, so POSTs to it are exempt from the license check
            // like the other /api routes.
            _handlers.Add("/api/savefile", new SaveFileHandler(_appSettings, _logAction));
        }

        /// <summary>
        /// Does nothing when already listening. Otherwise it tries up to four prefix sets, from
        /// widest to localhost only, and keeps the first that binds. Only then does it start
        /// ListenerLoop on the thread pool; if none binds, it logs an error and returns without a
        /// loop.
        /// </summary>
        public void Start()
        {
            // Helper to find the Local Network IP
            string GetLocalIPv4()
            {
                try
                {
                    foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                    {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ipStr = ip.ToString();
                            // The 172 range is tested on the raw bytes because a string prefix
                            // cannot express second octets 16 through 31.
                            if (ipStr.StartsWith("192.168.") || ipStr.StartsWith("10.") || (ip.GetAddressBytes()[0] == 172 && ip.GetAddressBytes()[1] >= 16 && ip.GetAddressBytes()[1] <= 31))
                                return ipStr;
                        }
                    }
                }
                catch { }
                return "";
            }

            // Checked before any binding, so a second Start while running neither rebinds nor
            // starts a second loop.
            if (_listener != null && _listener.IsListening) { return; }

            // Resolved once and reused by every bind attempt below.
            string lanIp = GetLocalIPv4();

            // Helper that tries to bind the listener with the given prefixes
            bool TryStartBind(bool includeBotfatherLocal, bool includeLan)
            {
                // Builds a fresh HttpListener on each attempt, always with localhost and
                // optionally the other two prefixes. Returns true once Start succeeds. Otherwise
                // it closes that listener, logs the failure and returns false so the caller can
                // try the next set.
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://localhost:8025/");
                    if (includeBotfatherLocal) _listener.Prefixes.Add("http://botfather.local:8025/");
                    // With no LAN address found, includeLan adds nothing, so this attempt binds
                    // the same prefixes as the matching attempt without LAN.
                    if (includeLan && !string.IsNullOrWhiteSpace(lanIp)) _listener.Prefixes.Add("http://" + lanIp + ":8025/");
                    _listener.Start();

                    if (includeLan && !string.IsNullOrWhiteSpace(lanIp))
                    {
                        SafeLog(LogLevel.Info, $"[Network] LAN Interface Authorized. Listening on: http://{lanIp}:8025/", "TcpListener");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    if (_listener != null) { try { _listener.Close(); } catch { } }
                    string mode = includeLan ? "LAN+Local" : "Local Only";
                    SafeLog(LogLevel.Warning, $"Binding failed ({mode}). {ex.Message}", "TcpListener");
                    return false;
                }
            }

            // The "Try-Few" Binding Sequence
            bool success = TryStartBind(includeBotfatherLocal: true, includeLan: true);

            // Fallback order: all three prefixes, then localhost with the .local host name, then
            // localhost with the LAN address, then localhost alone. Each step runs only if the
            // previous one failed, and TryStartBind logs each failure before the next warning.
            if (!success)
            {
                SafeLog(LogLevel.Warning, "Falling back: Trying botfather.local without LAN IP...", "TcpListener");
                success = TryStartBind(includeBotfatherLocal: true, includeLan: false);

                if (!success)
                {
                    SafeLog(LogLevel.Warning, "Falling back: Trying LAN IP without botfather.local...", "TcpListener");
                    success = TryStartBind(includeBotfatherLocal: false, includeLan: true);

                    if (!success)
                    {
                        SafeLog(LogLevel.Warning, "Falling back to Safe Mode (localhost only)...", "TcpListener");
                        success = TryStartBind(includeBotfatherLocal: false, includeLan: false);

                        if (!success)
                        {
                            // Reaching here means even localhost:8025 would not bind. No new token
                            // source or loop is created, and the closed listener stays in the
                            // field.
                            SafeLog(LogLevel.Error, "FATAL: Could not bind to port 8025! Open Task Manager and kill any ghost instances.", "TcpListener");
                            return; // Give up, can't bind to ANYTHING
                        }
                    }
                }
            }

            // Created only after a successful bind. The same token is passed to Task.Run, so a
            // cancel issued before the task starts keeps it from running.
            _cancellationTokenSource = new CancellationTokenSource();
            _listenerTask = Task.Run(() => ListenerLoop(_cancellationTokenSource.Token), _cancellationTokenSource.Token);

            SafeLog(LogLevel.Info, $"HTTP Listener is ONLINE and routing traffic.", "TcpListener");
        }
        /// <summary>
        /// Drops any message whose level, as an integer, is below LogLevelToStore. For example,
        /// with a threshold of 2, a level valued 1 is discarded while 2 and above reach the log
        /// delegate.
        /// </summary>
        private void SafeLog(LogLevel incomingLevel, string message, string category, Exception ex = null)
        {
            if (_appSettings != null && (int)incomingLevel < _appSettings.LogLevelToStore) return;
            _logAction(incomingLevel, message, category, ex);
        }

        /// <summary>
        /// Serves requests one at a time. Each context is fully processed and its response written
        /// before the next GetContextAsync, so a slow handler delays every later request. The loop
        /// ends on cancellation, when the listener stops listening, or when the listener is closed
        /// or disposed under it.
        /// </summary>
        private async Task ListenerLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync().ConfigureAwait(false);
                    await ProcessRequestAsync(context, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpListenerException ex)
                {
                    // Only error code 995 together with a requested cancellation ends the loop.
                    // Any other HttpListenerException is dropped silently and accepting continues.
                    if (ex.ErrorCode == 995 && cancellationToken.IsCancellationRequested) break;
                }
                catch (System.ObjectDisposedException) { break; }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Unexpected failures are logged and followed by a one-second pause, which
                    // keeps a repeating fault from spinning the loop. The pause is skipped, or cut
                    // short, once cancellation is requested.
                    SafeLog(LogLevel.Error, "Exception in ListenerLoop.", "TcpListener", ex);
                    if (!cancellationToken.IsCancellationRequested) { try { await Task.Delay(1000, cancellationToken).ConfigureAwait(false); } catch { } }
                }
            }
            // Logged on every exit path, including each break above.
            SafeLog(LogLevel.Info, "HTTP Listener loop has exited.", "TcpListener");
        }

        /// <summary>
        /// Reads the whole body as text and picks one route in a fixed order: registered handler,
        /// welcome page, /scripts, /data, /images, then page and server names. The chosen branch
        /// sets status, content type and either a string or raw bytes. The finally block always
        /// writes and closes the response, and any exception becomes a 500 carrying the exception
        /// message.
        /// </summary>
        private async Task ProcessRequestAsync(HttpListenerContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;
            var response = context.Response;
            string responseString = "";
            // Starts at 200, so a branch that sets nothing still answers 200 with an empty text
            // body.
            int statusCode = 200;
            byte[] rawResponseBytes = null; // Holds binary data if we send an image
            string requestContent = string.Empty;

            // Clean the URL path so "/api/dashboard/" and "/api/dashboard" both match perfectly
            string absolutePath = request.Url?.AbsolutePath.TrimEnd('/') ?? "";

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Keeps the query string for the slow-request log, unlike absolutePath, which drops
            // it.
            string requestPath = request.Url?.PathAndQuery ?? "unknown";

            try
            {
                SafeLog(LogLevel.Debug, $"Received request: {request.HttpMethod} {request.Url}", "TcpListener");

                // The body is read in full before routing so the same text can go both to the
                // license check and to the handler. It stays empty when the request carries no
                // body.
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        requestContent = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                // ==========================================
                // 1. ROUTE TO DYNAMIC HANDLERS (API & UI)
                // ==========================================
                var matchedKey = _handlers.Keys.OrderByDescending(k => k.Length)
                                    .FirstOrDefault(k => absolutePath.Equals(k, StringComparison.OrdinalIgnoreCase) || absolutePath.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase)) ?? "";

                // Keys are tried longest first, and a key matches only the whole path or a path
                // that continues with a slash. For example, /market/stats/x picks /market/stats,
                // /market/x picks /market, and /marketplace matches neither. The empty fallback
                // makes this test fail so routing drops to the static branches.
                if (!string.IsNullOrEmpty(matchedKey) && _handlers.TryGetValue(matchedKey, out var handler))
                {
                    // *** THE BOUNCER ***
                    if (request.HttpMethod == "POST")
                    {
                        // The first path segment, lowercased, names the module a POST needs. For
                        // example, /reports/share yields reports and /commands/submit yields
                        // commands.
                        string requiredModule = absolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLower() ?? "";

                        // POSTs whose first segment is api, ui, update, pokeneato or cron skip the
                        // license check. Every other POST to a registered route must pass
                        // IsAuthorizedRequest, while GET and other methods skip the check
                        // entirely.
                        if (requiredModule != "api" && requiredModule != "ui" && requiredModule != "update" && requiredModule != "pokeneato" && requiredModule != "cron")
                        {
                            // On rejection the handler never runs, and the JSON error text from
                            // IsAuthorizedRequest becomes the 403 body.
                            if (!IsAuthorizedRequest(requestContent, requiredModule, out string authError))
                            {
                                SafeLog(LogLevel.Warning, $"[Security Bouncer] Rejected POST to {absolutePath}. Reason: {authError}", "TcpListener");
                                responseString = authError;
                                statusCode = 403;
                                response.ContentType = "application/json; charset=utf-8";
                            }
                            else
                            {
                                // The handler returns body text, status code and content type, in
                                // that order.
                                var result = await handler.HandleAsync(context, requestContent);
                responseString = result.Item1;
                statusCode = result.Item2;
                response.ContentType = result.Item3;

                // --- BROADCAST UPDATE TO AUTOPILOT UI ---
                if (request.HttpMethod == "POST" && statusCode == 200 && !absolutePath.StartsWith("/api/"))
                {
                    // On this branch the first segment is never api, so only the method and a 200
                    // status decide. The notification fires after the handler has finished.
                    OnMessageReceived?.Invoke();
                }
                            }
                        }
                        else
                        {
                            // APIs and special routes (pokeneato/ui/update) are exempt from license checks
                            var result = await handler.HandleAsync(context, requestContent);
                            responseString = result.Item1;
                            statusCode = result.Item2;
                            response.ContentType = result.Item3; // Passes through "application/json; charset=utf-8"

                            // On exempt routes this excludes /api/ paths. POSTs to /ui, /update,
                            // /pokeneato or /cron that return 200 notify, while /api/ POSTs never
                            // do.
                            if (request.HttpMethod == "POST" && statusCode == 200 && !absolutePath.StartsWith("/api/"))
                            {
                                OnMessageReceived?.Invoke();
                            }
                        }
                    }
                    else
                    {
                        // Requests other than POST go straight to the handler and never raise
                        // OnMessageReceived.
                        var result = await handler.HandleAsync(context, requestContent);
                        responseString = result.Item1;
                        statusCode = result.Item2;
                        response.ContentType = result.Item3;
                    }
                }
                // ==========================================
                // 1.5 SERVE WELCOME PAGE
                // ==========================================
                else if (absolutePath == "" || absolutePath.Equals("/", StringComparison.OrdinalIgnoreCase) || absolutePath.Equals("/welcome.html", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.HttpMethod != "GET") { responseString = "Error: Only GET requests are supported here."; statusCode = 405; }
                    else
                    {
                        // welcome.html is copied once from the first embedded resource whose name
                        // contains it. After that the disk copy is served, so an edited file on
                        // disk takes precedence over the embedded one.
                        var webDir = Path.Combine(AppPaths.Base, "Web");
                        string targetFile = "welcome.html";
                        string filePath = Path.Combine(webDir, targetFile);

                        // Lazy Extract from Embedded Resources
                        if (!File.Exists(filePath))
                        {
                            if (!Directory.Exists(webDir)) Directory.CreateDirectory(webDir);
                            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.IndexOf(targetFile, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (resourceName != null)
                            {
                                using (var stream = assembly.GetManifestResourceStream(resourceName))
                                using (var reader = new StreamReader(stream))
                                    File.WriteAllText(filePath, await reader.ReadToEndAsync());
                            }
                        }

                        if (File.Exists(filePath))
                        {
                            using (var reader = new StreamReader(filePath)) responseString = await reader.ReadToEndAsync();
                            statusCode = 200; response.ContentType = "text/html; charset=utf-8";
                        }
                        else
                        {
                            // When neither a disk copy nor an embedded copy exists, a short inline
                            // page is returned, still with status 200.
                            responseString = "<h1>Welcome to NEAT Botfather!</h1><p>Error: welcome.html is missing.</p>"; statusCode = 200; response.ContentType = "text/html; charset=utf-8";
                        }
                    }
                }
                // ==========================================
                // 2. ROUTE TO FILE SERVER (/scripts)
                // ==========================================
                else if (absolutePath.Equals("/scripts", StringComparison.OrdinalIgnoreCase) || absolutePath.StartsWith("/scripts/", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.HttpMethod != "GET") { responseString = "Error: Only GET requests are supported."; statusCode = 405; }
                    else
                    {
                        if (!Directory.Exists(AppPaths.Scripts)) Directory.CreateDirectory(AppPaths.Scripts);

                        // Path.GetFileName keeps only the last segment, so /scripts/a/b.txt looks
                        // up b.txt directly in the scripts folder. A bare /scripts leaves an empty
                        // name and falls through to the listing.
                        string requestedFile = Path.GetFileName(absolutePath.Length > "/scripts".Length ? absolutePath.Substring("/scripts/".Length) : "");

                        if (string.IsNullOrWhiteSpace(requestedFile))
                        {
                            // Lists file names only, not subfolders. Each name is HTML-encoded in
                            // both the link target and its text.
                            var files = Directory.GetFiles(AppPaths.Scripts).Select(Path.GetFileName);
                            var sb = new StringBuilder();
                            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Scripts Directory</title>");
                            sb.Append("<style>body { font-family: 'Segoe UI', Tahoma, sans-serif; background-color: #1e1e1e; color: #f0f0f0; padding: 40px; } ");
                            sb.Append("a { color: #00BFFF; text-decoration: none; font-size: 16px; display: block; margin-bottom: 12px; padding: 8px; background-color: #333; border-radius: 4px; transition: background-color 0.2s;} a:hover { background-color: #444; } ");
                            sb.Append(".container { max-width: 600px; margin: auto; background-color: #2d2d2d; padding: 30px; border-radius: 8px; box-shadow: 0 4px 6px rgba(0,0,0,0.3); }</style></head><body><div class='container'>");
                            sb.Append("<h2 style='color: #4CAF50; border-bottom: 2px solid #4CAF50; padding-bottom: 10px; margin-top: 0;'>📂 Available Scripts</h2>");
                            if (!files.Any()) sb.Append("<p style='color: #aaa;'>No scripts found in the directory.</p>");
                            else foreach (var file in files) sb.Append($"<a href='/scripts/{WebUtility.HtmlEncode(file)}'>📄 {WebUtility.HtmlEncode(file)}</a>");
                            sb.Append("</div></body></html>");

                            responseString = sb.ToString();
                            statusCode = 200; response.ContentType = "text/html; charset=utf-8";
                        }
                        else
                        {
                            // Found files are read as text and sent as plain text, whatever their
                            // extension.
                            var filePath = Path.Combine(AppPaths.Scripts, requestedFile);
                            if (File.Exists(filePath))
                            {
                                using (var reader = new StreamReader(filePath)) responseString = await reader.ReadToEndAsync();
                                statusCode = 200; response.ContentType = "text/plain; charset=utf-8";
                            }
                            else { responseString = $"Error: File '{requestedFile}' not found on the server."; statusCode = 404; }
                        }
                    }
                }
                // ==========================================
                // 2.5 ROUTE TO FILE SERVER (/data) - NEW!
                // ==========================================
                else if (absolutePath.Equals("/data", StringComparison.OrdinalIgnoreCase) || absolutePath.StartsWith("/data/", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.HttpMethod != "GET") { responseString = "Error: Only GET requests are supported."; statusCode = 405; }
                    else
                    {
                        // Unlike /scripts, this folder sits under the application's base directory
                        // rather than under AppPaths. It is created if absent, so the listing does
                        // not fail on a missing folder.
                        string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                        if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);

                        string requestedFile = Path.GetFileName(absolutePath.Length > "/data".Length ? absolutePath.Substring("/data/".Length) : "");

                        if (string.IsNullOrWhiteSpace(requestedFile))
                        {
                            var files = Directory.GetFiles(dataDir).Select(Path.GetFileName);
                            var sb = new StringBuilder();
                            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Data Directory</title>");
                            sb.Append("<style>body { font-family: 'Segoe UI', Tahoma, sans-serif; background-color: #1e1e1e; color: #f0f0f0; padding: 40px; } ");
                            sb.Append("a { color: #00BFFF; text-decoration: none; font-size: 16px; display: block; margin-bottom: 12px; padding: 8px; background-color: #333; border-radius: 4px; transition: background-color 0.2s;} a:hover { background-color: #444; } ");
                            sb.Append(".container { max-width: 600px; margin: auto; background-color: #2d2d2d; padding: 30px; border-radius: 8px; box-shadow: 0 4px 6px rgba(0,0,0,0.3); }</style></head><body><div class='container'>");
                            sb.Append("<h2 style='color: #4CAF50; border-bottom: 2px solid #4CAF50; padding-bottom: 10px; margin-top: 0;'>📂 Available Data Files</h2>");
                            if (!files.Any()) sb.Append("<p style='color: #aaa;'>No data files found in the directory.</p>");
                            else foreach (var file in files) sb.Append($"<a href='/data/{WebUtility.HtmlEncode(file)}'>📄 {WebUtility.HtmlEncode(file)}</a>");
                            sb.Append("</div></body></html>");

                            responseString = sb.ToString();
                            statusCode = 200; response.ContentType = "text/html; charset=utf-8";
                        }
                        else
                        {
                            var filePath = Path.Combine(dataDir, requestedFile);
                            if (File.Exists(filePath))
                            {
                                using (var reader = new StreamReader(filePath)) responseString = await reader.ReadToEndAsync();
                                statusCode = 200; response.ContentType = "text/plain; charset=utf-8"; // Excel/Text standard
                            }
                            else { responseString = $"Error: File '{requestedFile}' not found on the server."; statusCode = 404; }
                        }
                    }
                }
                else if (absolutePath.StartsWith("/images/", StringComparison.OrdinalIgnoreCase))
                {
                    // Only GET is handled here. Any other method leaves the initial 200 status
                    // with an empty text body.
                    if (request.HttpMethod == "GET")
                    {
                        // 1. Clean the requested filename (e.g., /images/assault.png -> \assault.png)
                        string relativePath = absolutePath.Substring("/images/".Length).Replace("/", "\\");

                        // A name containing .. or forming a rooted path is refused with 403 before
                        // the disk is touched.
                        if (relativePath.Contains("..") || Path.IsPathRooted(relativePath)) { statusCode = 403; responseString = "403 Forbidden"; }
                        else
                        {
                            // 2. Check Local Disk First
                            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", relativePath);

                            // A file on disk wins over an embedded copy of the same name.
                            if (File.Exists(fullPath))
                            {
                                // Setting rawResponseBytes switches the finally block to send
                                // these bytes as-is with a public cache lifetime of 604800
                                // seconds, which is seven days.
                                rawResponseBytes = await Task.Run(() => File.ReadAllBytes(fullPath), cancellationToken);
                                // The type comes from the case-sensitive ending of the path: .png
                                // and .gif map to their own types, and every other ending is sent
                                // as image/jpeg.
                                response.ContentType = absolutePath.EndsWith(".png") ? "image/png" : (absolutePath.EndsWith(".gif") ? "image/gif" : "image/jpeg");
                            }
                            else
                            {
                                // 3. Fallback to internal DLL / EXE embedded memory stream
                                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                                var resources = assembly.GetManifestResourceNames();

                                // Smart match: find a resource that ends with the requested filename
                                string searchTarget = absolutePath.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase) ? "MibeFen-logo.png" : Path.GetFileName(relativePath);
                                var resourceName = resources.FirstOrDefault(r => r.EndsWith(searchTarget, StringComparison.OrdinalIgnoreCase));

                                if (resourceName != null)
                                {
                                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        await stream.CopyToAsync(ms, 81920, cancellationToken);
                                        rawResponseBytes = ms.ToArray();
                                        response.ContentType = absolutePath.EndsWith(".png") ? "image/png" : (absolutePath.EndsWith(".gif") ? "image/gif" : "image/jpeg");
                                    }
                                }
                                else
                                {
                                    statusCode = 404; responseString = "Image not found.";
                                }
                            }
                        }
                    }
                }
                // ==========================================
                // 3. ROUTE TO EXTERNAL FILES (/web) - NEW!
                // ==========================================
                else if (absolutePath.Length > 1)
                {
                    // Every remaining non-root path lands here. The first segment selects a
                    // dashboard page by name, with or without .html. Names that are also handler
                    // keys, such as map, market and reports, reach this branch only in their .html
                    // form because the handler match runs first.
                    var webDir = Path.Combine(AppPaths.Base, "Web");
                    var parts = absolutePath.TrimStart('/').Split('/');
                    string firstPart = parts[0].ToLower();
                    // Both segments are lowercased, so page and server names match regardless of
                    // case.
                    string secondPart = parts.Length > 1 ? parts[1].ToLower() : "";

                    string targetFile = "";

                    if (firstPart == "settings" || firstPart == "settings.html") targetFile = "settings.html";
                    else if (firstPart == "proxies" || firstPart == "proxies.html") targetFile = "proxies.html";
                    else if (firstPart == "cron" || firstPart == "cron.html") targetFile = "cron.html";
                    else if (firstPart == "account" || firstPart == "account.html") targetFile = "account.html";
                    else if (firstPart == "map" || firstPart == "map.html") targetFile = "map.html";
                    else if (firstPart == "market" || firstPart == "market.html") targetFile = "market.html";
                    else if (firstPart == "logs" || firstPart == "logs.html") targetFile = "logs.html";
                    else if (firstPart == "reports" || firstPart == "reports.html") targetFile = "reports.html";
                    else if (firstPart == "scouts" || firstPart == "scouts.html") targetFile = "scouts.html";
                    else if (firstPart == "battles" || firstPart == "battles.html") targetFile = "battles.html";
                    else if (firstPart == "dispatcher" || firstPart == "dispatcher.html") targetFile = "dispatcher.html";
                    else if (firstPart == "c2" || firstPart == "c2.html") targetFile = "c2.html";
                    else if (firstPart == "heroes" || firstPart == "heroes.html") targetFile = "heroes.html";
                    else // It's a specific server! (e.g., /BigRedButtonsIV/...)
                    {
                        // An unknown first segment is treated as a server name and accepted only
                        // if one of two database files exists in the data folder. For
                        // /Alpha/market that means server_alpha_data.db or ServerData_alpha.db,
                        // both built from the lowercased name.
                        string serverDir = Path.Combine(AppPaths.Data, "server_" + firstPart + "_data.db");
                        string oldServerDir = Path.Combine(AppPaths.Data, "ServerData_" + firstPart + ".db");

                        if (!File.Exists(serverDir) && !File.Exists(oldServerDir))
                        {
                            responseString = $@"
                                <!DOCTYPE html>
                                <html style='background:#0d1117; color:#c9d1d9; font-family:sans-serif; text-align:center; padding-top:10%;'>
                                    <body>
                                        <h1 style='color:#f85149; font-size: 3rem;'>404 - SECTOR NOT FOUND</h1>
                                        <p style='font-size: 1.2rem;'>Botfather has no record of a server named <b style='color:#ffd700;'>'{WebUtility.HtmlEncode(firstPart)}'</b>.</p>
                                        <a href='/' style='display:inline-block; margin-top:20px; padding:10px 20px; background:#238636; color:#fff; text-decoration:none; border-radius:5px; font-weight:bold;'>Return to Command Center</a>
                                    </body>
                                </html>";
                            // The goto skips page lookup and extraction, leaving this 404 page as
                            // the response.
                            statusCode = 404; response.ContentType = "text/html; charset=utf-8"; goto SkipFileServing;
                        }

                        // The second segment picks the server page, so /alpha/market serves
                        // market.html. An empty or unrecognized second segment serves
                        // dashboard.html.
                        if (secondPart == "map") targetFile = "map.html";
                        else if (secondPart == "market") targetFile = "market.html";
                        else if (secondPart == "account") targetFile = "account.html";
                        else if (secondPart == "scouts") targetFile = "scouts.html";
                        else if (secondPart == "battles") targetFile = "battles.html";
                        else if (secondPart == "reports") targetFile = "reports.html";
                        else if (secondPart == "dispatcher") targetFile = "dispatcher.html";
                        else if (secondPart == "c2") targetFile = "c2.html";
                        else if (secondPart == "heroes") targetFile = "heroes.html";
                        else targetFile = "dashboard.html"; // Standard /Server route
                    }

                    // All pages live in the one Web folder, and the server name is not part of the
                    // file path, so every server is sent the same file for a given page.
                    string filePath = Path.Combine(webDir, targetFile);

                    // LAZY LOAD: If the file doesn't exist on the user's PC, extract it from the EXE!
                    if (!File.Exists(filePath))
                    {
                        if (!Directory.Exists(webDir)) Directory.CreateDirectory(webDir);

                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();

                        // Use IndexOf() rather than Split('.'). Resources sometimes drop underscores!
                        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.IndexOf(targetFile, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (resourceName != null)
                        {
                            using (var stream = assembly.GetManifestResourceStream(resourceName))
                            using (var reader = new StreamReader(stream))
                            {
                                File.WriteAllText(filePath, await reader.ReadToEndAsync());
                            }
                        }
                        else
                        {
                            // A page missing both on disk and among the resources answers 500 and
                            // skips the read below.
                            responseString = $"<h1>Error: {targetFile} missing from Embedded Resources!</h1>";
                            statusCode = 500; response.ContentType = "text/html; charset=utf-8"; goto SkipFileServing;
                        }
                    }

                    if (File.Exists(filePath))
                    {
                        using (var reader = new StreamReader(filePath)) responseString = await reader.ReadToEndAsync();
                        statusCode = 200;
                        response.ContentType = "text/html; charset=utf-8"; // Forces the Windows EXE to render HTML!
                    }
                    else
                    {
                        responseString = $"Error: Invalid path '{absolutePath}'."; statusCode = 404;
                    }

                SkipFileServing:;
                }
            }
            catch (Exception ex)
            {
                // The exception message goes to the client in the 500 body. The content type is
                // whatever the branch had already set, or the plain-text default applied below.
                SafeLog(LogLevel.Error, "Error processing HTTP request.", "TcpListener", ex);
                responseString = "Internal Server Error: " + ex.Message;
                statusCode = 500;
            }
            finally
            {
                // The measured time covers reading and routing only, not writing the response.
                watch.Stop(); // <--- Stop the stopwatch

                // Log the request!
                if (watch.ElapsedMilliseconds > 500)
                {
                    // Anything over 500 ms is logged as a warning, still subject to the SafeLog
                    // level filter.
                    SafeLog(LogLevel.Warning, $"[Performance] SLOW REQUEST: {request.HttpMethod} {requestPath} took {watch.ElapsedMilliseconds}ms", "TcpListener");
                }
                // Image bytes are sent unchanged. Every other response is the string encoded as
                // UTF-8, and an empty string gives a zero-length body.
                byte[] buffer = rawResponseBytes ?? Encoding.UTF8.GetBytes(responseString);

                response.StatusCode = statusCode;

                // Gracefully handle empty response types
                if (rawResponseBytes == null)
                {
                    // Text responses, including errors and HTML pages, are marked not to be
                    // cached, so pages and data are fetched fresh each time.
                    response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    response.AddHeader("Pragma", "no-cache");
                    response.AddHeader("Expires", "0");
                }
                else
                {
                    // Cache static assets (images)
                    response.AddHeader("Cache-Control", "public, max-age=604800");
                }

                // Branches that set no type, such as the 404 and 405 texts, go out as UTF-8 plain
                // text.
                if (string.IsNullOrEmpty(response.ContentType))
                {
                    response.ContentType = "text/plain; charset=utf-8";
                }

                // Set from the final buffer before writing, so the body size is declared up front.
                response.ContentLength64 = buffer.Length;

                try
                {
                    // A failed write, for example to a client that disconnected, is logged and not
                    // rethrown, so the listener loop carries on.
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SafeLog(LogLevel.Error, "Error writing response to output stream.", "TcpListener", ex);
                }
                finally
                {
                    // Closing the output stream ends the response. It runs even after a failed
                    // write so the connection is released.
                    try { response.OutputStream.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Cancels the loop's token, then closes the listener so a pending GetContextAsync ends. It
        /// then waits up to two seconds for the loop task, ignoring failures from closing or
        /// waiting. It can run before Start because the listener field is never null after
        /// construction.
        /// </summary>
        public void Stop()
        {
            SafeLog(LogLevel.Info, "Stopping HTTP Listener...", "TcpListener");
            _cancellationTokenSource?.Cancel();

            if (_listener.IsListening)
            {
                try { _listener.Close(); } catch { }
            }

            // The wait is bounded, so Stop returns after two seconds even if the loop is still
            // inside a slow request.
            try { _listenerTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            SafeLog(LogLevel.Info, "HTTP Listener stopped.", "TcpListener");
        }

        /// <summary>
        /// Stops first, then disposes the token source and the listener.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _cancellationTokenSource?.Dispose();
            ((IDisposable)_listener)?.Dispose();
            // The task is disposed only once it has completed, since disposing an unfinished task
            // throws.
            if (_listenerTask != null && _listenerTask.IsCompleted) _listenerTask.Dispose();
            GC.SuppressFinalize(this);
        }
        // --- THE CENTRAL SECURITY BOUNCER ---
        private bool IsAuthorizedRequest(string jsonBody, string requiredModule, out string errorMessage)
        {
            errorMessage = "";

            // 1. Alias Mapping for Module Checks
            if (requiredModule == "sendmessage") requiredModule = "communication";
            if (requiredModule == "maintenance") requiredModule = "accountinfo"; // Refuels ride with base info
            // Several routes share another module's clearance: sendmessage checks communication,
            // maintenance checks accountinfo, and diplomacy and prestige both check map.
            if (requiredModule == "diplomacy") requiredModule = "map";
            if (requiredModule == "prestige") requiredModule = "map";

            // 2. Validate the Token Slot exists
            if (string.IsNullOrWhiteSpace(MainForm.VerifiedUserName))
            {
                // With no verified user name, every guarded POST fails before any module is looked
                // at.
                errorMessage = "{\"error\":\"Access Denied: Omni-Net connection not established. Invalid License.\"}";
                return false;
            }

            // 3. Execute the Module Clearance Level Check!
            if (requiredModule == "commands" && !MainForm.VerifiedModules.Contains("commands"))
            {
                // Checked ahead of the general rule so a missing commands module gets this upgrade
                // message instead of the generic one.
                errorMessage = $"{{\"error\":\"You do not have access to the commands queue. Please upgrade your neatokey.\"}}";
                return false;
            }

            // 4. AccountInfo is Free/Base Tier. Let it through automatically.
            if (!string.IsNullOrWhiteSpace(requiredModule) && requiredModule != "accountinfo" && !MainForm.VerifiedModules.Contains(requiredModule))
            {
                // Any other non-empty module must appear in VerifiedModules, while accountinfo
                // (which maintenance also maps to) needs only the verified user name. For example,
                // a POST to /map passes only if map is listed, and /prestige after its alias needs
                // the same.
                errorMessage = $"{{\"error\":\"Clearance Denied: You are not authorized for the '{requiredModule}' module.\"}}";
                return false;
            }

            return true; // All checks passed!
        }
    }
}
