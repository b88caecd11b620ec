using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;

namespace MibeFen.Models
{
    /// <summary>
    /// One account session per server and email. Setters raise PropertyChanged only when the value
    /// actually changes.
    /// </summary>
    public class ProcessEntry : INotifyPropertyChanged
    {
        private long _id;
        private string _server = string.Empty;
        private string _email = string.Empty;
        /// <summary>
        /// This default name is also restored whenever ExecutablePath is blank or its file name
        /// cannot be read.
        /// </summary>
        private string _executableName = "NEAT3545.exe";
        private string _executablePath;
        private string _password;
        private string _lordname;
        private string _delay;
        private string _windowTitle;
        private bool _proxy;
        private string _additionalArguments;
        private string _fullCommandLine = string.Empty;
        private bool _keepAlive = true;
        private string _status = "Unknown";
        private int? _processId;
        private DateTime? _lastLaunched;
        private DateTime? _lastSeen;
        private string _cpuUsage = "--";
        private string _memoryUsage = "--";
        private DateTime? _lastLoginDate;
        private DateTime? _nextRunDate;
        private int _sortOrder;
        private string _neatoNote;
        private string _notes;
        private string _prependGoals;
        private string _appendGoals;
        private string _runScriptPath;
        private string _alliance;
        private string _faceUrl;
        private Image _accountAvatar;
        private string _lastFaceUrl = null;
        /// <summary>
        /// This shared 1x1 fallback is returned by AccountAvatar. It is static, so callers must
        /// never dispose it.
        /// </summary>
        private static readonly Image _blankAvatar = new Bitmap(1, 1);
        public long Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } } }

        public string Server
        {
            get => _server;
            set 
            {
                // The value is trimmed and lowercased, and null becomes empty; " S12 " is stored
                // as "s12".
                string cleanServer = value?.Trim().ToLowerInvariant() ?? string.Empty;

                if (_server != cleanServer)
                {
                    _server = cleanServer;
                    OnPropertyChanged(nameof(Server));
                    
                    // Fire the notification so the UI grid knows the identity changed
                    OnPropertyChanged(nameof(UniqueKey)); 
                }
            }
        }

        public string Email
        {
            get => _email;
            set 
            {
                string cleanEmail = value?.Trim().ToLowerInvariant() ?? string.Empty;

                // If the incoming value looks like an EXE path or a link, reject it
                if (cleanEmail.Contains(":\\") || cleanEmail.Contains("/") || cleanEmail.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // A rejected value is dropped silently and the previous Email stays; any
                    // address containing "/" is rejected too.
                    return;
                }

                if (_email != cleanEmail)
                {
                    _email = cleanEmail;
                    OnPropertyChanged(nameof(Email));
                    
                    // Fire the notification so the UI grid updates
                    OnPropertyChanged(nameof(UniqueKey)); 
                }
            }
        }
        
        public string ExecutableName
        {
            get => _executableName;
            set {
                if (_executableName != value)
                {
                    _executableName = value;
                    OnPropertyChanged(nameof(ExecutableName));
                }
            }
        }

        /// <summary>
        /// Changing the path rewrites ExecutableName, so set the path before any explicit name or
        /// that name is lost; "C:\Games\client.exe" yields "client.exe".
        /// </summary>
        public string ExecutablePath { get => _executablePath; set { if (_executablePath != value) { _executablePath = value; OnPropertyChanged(nameof(ExecutablePath)); UpdateDerivedExecutableName(); } } }
        public string Password { get => _password; set { if (_password != value) { _password = value; OnPropertyChanged(nameof(Password)); } } }
        public string Lordname { get => _lordname; set { if (_lordname != value) { _lordname = value; OnPropertyChanged(nameof(Lordname)); } } }
        public string Delay { get => _delay; set { if (_delay != value) { _delay = value; OnPropertyChanged(nameof(Delay)); } } }
        public string WindowTitle { get => _windowTitle; set { if (_windowTitle != value) { _windowTitle = value; OnPropertyChanged(nameof(WindowTitle)); } } }
        public bool Proxy { get => _proxy; set { if (_proxy != value) { _proxy = value; OnPropertyChanged(nameof(Proxy)); } } }
        /// <summary>
        /// Plain auto-properties like this one raise no PropertyChanged, so bound views do not
        /// refresh on their own.
        /// </summary>
        public bool Autopilot { get; set; }
        public string AdditionalArguments { get => _additionalArguments; set { if (_additionalArguments != value) { _additionalArguments = value; OnPropertyChanged(nameof(AdditionalArguments)); } } }
        public string FullCommandLine { get => _fullCommandLine; set { if (_fullCommandLine != value) { _fullCommandLine = value; OnPropertyChanged(nameof(FullCommandLine)); } } }
        public bool KeepAlive { get => _keepAlive; set { if (_keepAlive != value) { _keepAlive = value; OnPropertyChanged(nameof(KeepAlive)); } } }
        public string Status
        {
            get => _status;
            set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); } }
        }
        public int? ProcessId { get => _processId; set { if (_processId != value) { _processId = value; OnPropertyChanged(nameof(ProcessId)); } } }
        public DateTime? LastLaunched { get => _lastLaunched; set { if (_lastLaunched != value) { _lastLaunched = value; OnPropertyChanged(nameof(LastLaunched)); OnPropertyChanged(nameof(StartTimeLocalDisplay)); } } }
        public DateTime? LastSeen { get => _lastSeen; set { if (_lastSeen != value) { _lastSeen = value; OnPropertyChanged(nameof(LastSeen)); OnPropertyChanged(nameof(LastSeenLocalDisplay)); } } }
        public string CpuUsage { get => _cpuUsage; set { if (_cpuUsage != value) { _cpuUsage = value; OnPropertyChanged(nameof(CpuUsage)); } } }
        public string MemoryUsage { get => _memoryUsage; set { if (_memoryUsage != value) { _memoryUsage = value; OnPropertyChanged(nameof(MemoryUsage)); } } }
        /// <summary>
        /// Like Autopilot, these two timestamps raise no change notification.
        /// </summary>
        public DateTime? InternalSessionStartTime { get; set; } = null;

        public DateTime? LastLaunchAttemptTime { get; set; } = null;

        public DateTime? LastLoginDate { get => _lastLoginDate; set { if (_lastLoginDate != value) { _lastLoginDate = value; OnPropertyChanged(nameof(LastLoginDate)); OnPropertyChanged(nameof(LastLoginDateLocalDisplay)); } } }
        public DateTime? NextRunDate { get => _nextRunDate; set { if (_nextRunDate != value) { _nextRunDate = value; OnPropertyChanged(nameof(NextRunDate)); OnPropertyChanged(nameof(NextRunDateLocalDisplay)); } } }
        public int SortOrder { get => _sortOrder; set { if (_sortOrder != value) { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } } }
        public string NEATO_Note { get => _neatoNote; set { if (_neatoNote != value) { _neatoNote = value; OnPropertyChanged(nameof(NEATO_Note));} } }
        public string Notes { get => _notes; set { if (_notes != value) { _notes = value; OnPropertyChanged(nameof(Notes)); } } }
        public string PrependGoals { get => _prependGoals; set { if (_prependGoals != value) { _prependGoals = value; OnPropertyChanged(nameof(PrependGoals)); } } }
        public string AppendGoals { get => _appendGoals; set { if (_appendGoals != value) { _appendGoals = value; OnPropertyChanged(nameof(AppendGoals)); } } }
        public string RunScriptPath { get => _runScriptPath; set { if (_runScriptPath != value) { _runScriptPath = value; OnPropertyChanged(nameof(RunScriptPath)); } } }
        public string Alliance { get => _alliance; set { if (_alliance != value) { _alliance = value; OnPropertyChanged(nameof(Alliance)); } } }
        public string? DiscoveredProxyValue { get; set; }
        public string? DiscoveredNEATOKeyValue { get; set; }

        public string StartTimeLocalDisplay => LastLaunched.HasValue ? LastLaunched.Value.ToString("yyyy-MM-dd HH:mm:ss") : "Never";
        public string LastSeenLocalDisplay => LastSeen.HasValue ? LastSeen.Value.ToString("yyyy-MM-dd HH:mm:ss") : "Never";
        /// <summary>
        /// Unlike the two displays above, these give null rather than "Never" when no date is set.
        /// </summary>
        public string LastLoginDateLocalDisplay => LastLoginDate?.ToString("yyyy-MM-dd HH:mm:ss");
        public string NextRunDateLocalDisplay => NextRunDate?.ToString("yyyy-MM-dd HH:mm:ss");
        public string FaceUrl
        {
            get => _faceUrl;
            set 
            { 
                if (_faceUrl != value) 
                { 
                    // The old avatar is disposed below, so an AccountAvatar returned earlier must
                    // not be used afterwards.
                    _faceUrl = value; 
                    OnPropertyChanged(nameof(FaceUrl)); 
                    // Trigger the UI to re-draw the cached image
                    _accountAvatar?.Dispose();
                    _accountAvatar = null;
                    _lastFaceUrl = null;
                    OnPropertyChanged(nameof(AccountAvatar));
                } 
            }
        }

        /// <summary>
        /// Excluded from JSON; the image is loaded from disk when first read.
        /// </summary>
        [JsonIgnore]
        public Image AccountAvatar
        {
            get
            {
                // Check if we already cached it (unless the URL changed mid-session)
                if (_accountAvatar != null && _lastFaceUrl == FaceUrl) 
                    return _accountAvatar;
                
                // A blank URL returns the shared placeholder without caching it, so this check
                // repeats on every read.
                if (string.IsNullOrWhiteSpace(FaceUrl)) return _blankAvatar;

                try
                {
                    // Grab the target string (e.g., "54" if FaceUrl is "54.png" or ".../54")
                    string baseName = Path.GetFileNameWithoutExtension(FaceUrl);
                    
                    // Append 's' ONLY if it's missing
                    if (!baseName.EndsWith("s", StringComparison.OrdinalIgnoreCase))
                        baseName += "s";
                    
                    // "54.png" and ".../54" both become "54s.png"; "54s.png" stays "54s.png"
                    // because an existing trailing s is kept.
                    string fileName = baseName + ".png";

                    // Absolute path below the application's base directory
                    string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "icon", "player", fileName);

                    // When the file is missing nothing is cached, so every read checks the disk
                    // and writes the console line again.
                    if (File.Exists(fullPath))
                    {
                        using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            _accountAvatar = Image.FromStream(stream);
                        }
                        
                        // Remembering the URL lets the cache check above reuse this image until
                        // FaceUrl changes.
                        _lastFaceUrl = FaceUrl;
                        return _accountAvatar;
                    }
                    else
                    {
                        Console.WriteLine($"[AVATAR MISSING] Looked for file at: {fullPath}");
                    }
                }
                catch { } // Fail silently and use blank avatar

                // Reached for a missing file or any load error; the placeholder is never cached.
                return _blankAvatar;
            }
        }

        public enum AccountHealth { Online, Stale, Ghost, Offline }

        /// <summary>
        /// Computed on every read and never signalled through PropertyChanged. Only the
        /// case-sensitive prefixes Running, Starting and Frozen count as live.
        /// </summary>
        public AccountHealth CurrentHealth
        {
            get
            {
                if (Status != null && (Status.StartsWith("Running") || Status.StartsWith("Starting") || Status.StartsWith("Frozen")))
                {
                    if (!LastSeen.HasValue) return AccountHealth.Offline;

                    // LastSeen is converted to UTC first, and an Unspecified-kind value is treated
                    // as local time.
                    double minutesOffline = (DateTime.UtcNow - LastSeen.Value.ToUniversalTime()).TotalMinutes;

                    // 90 minutes gives Stale and 1500 minutes gives Ghost. A LastSeen in the
                    // future gives a negative span, so it counts as Online.
                    if (minutesOffline > (60 * 24)) return AccountHealth.Ghost;      // Dead for 24+ hours
                    if (minutesOffline > 60) return AccountHealth.Stale;             // Frozen for 1+ hour
                    return AccountHealth.Online;                                     // Active
                }
                return AccountHealth.Offline;
            }
        }

        /// <summary>
        /// A guaranteed absolute unique identity key.
        /// </summary>
        public string UniqueKey
        {
            get
            {
                // Normalized server and email with safe fallbacks.
                string safeSrv = !string.IsNullOrWhiteSpace(Server) ? Server.Trim().ToLowerInvariant() : "unknown_server";
                string safeEml = !string.IsNullOrWhiteSpace(Email) ? Email.Trim().ToLowerInvariant() : "unknown_email";

                return $"{safeSrv}_{safeEml}";
            }
        }

        /// <summary>The account's login as automation code names it: (username = Email, server).</summary>
        public (string username, string server) Account => (Email, Server);

        public Dictionary<string, DateTime> LastLaunchAttemptTimePerProxy { get; set; } = new Dictionary<string, DateTime>();
        public DateTime ImportDate { get; set; } = DateTime.Now;

        public ProcessEntry()
        {
            // With no path set yet, this only restores the default executable name.
            UpdateDerivedExecutableName();
        }

        public ProcessEntry(string server, string email) : this()
        {
            // Assigned through the setters, so both are normalised, and a rejected email leaves
            // Email empty.
            Server = server;
            Email = email;
        }
        
        public override string ToString()
        {
            return $"ID: {Id}, Server: {Server}, Email: {Email}, Status: {Status}";
        }
        
        /// <summary>
        /// Shallow copy: the clone shares the per-proxy dictionary, the cached avatar and the
        /// PropertyChanged subscribers.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        private void UpdateDerivedExecutableName()
        {
            if (!string.IsNullOrWhiteSpace(ExecutablePath))
            {
                try
                {
                    // Path.GetFileName can throw on invalid path characters, which falls back
                    // below; a path ending in a separator gives an empty name.
                    ExecutableName = Path.GetFileName(ExecutablePath);
                }
                catch
                {
                    ExecutableName = "NEAT3545.exe";
                }
            }
            else
            {
                ExecutableName = "NEAT3545.exe";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
