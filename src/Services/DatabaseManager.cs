using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using System.Web;
using System.IO;
using MibeFen.Models;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Opened once in the constructor and shared by every method here; a command is created per
        /// call and disposed, but the connection itself lives as long as the instance.
        /// </summary>
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Read by IsConnectionUnusable, which checks it before looking at the connection state.
        /// </summary>
        private bool _isDisposed;

        public Action<LogLevel, string, string, Exception> OnLog;
        private readonly object _dbLock = new object(); // Thread-safety for SQLiteConnection
        private readonly object _serverDbLock = new object();
        private readonly HashSet<string> _initializedServers = new HashSet<string>();

        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "ServerA" and "servera" share a single
        /// timestamp entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastPrestigeSync = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the same case-insensitive key comparison as _lastPrestigeSync, with a separate
        /// timestamp per key.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastAllianceRosterSync = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Construction either leaves a fully initialised, open connection or throws; there is no
        /// half-built state that later calls must detect.
        /// </summary>
        public DatabaseManager()
        {
            // ── Resolve DB path ──────────────────────────────────────────────
            string connectionString = $"Data Source={AppPaths.DbFile}";
            System.Console.WriteLine($"DatabaseManager: Connecting to {AppPaths.DbFile}");

            _connection = new SqliteConnection(connectionString);

            try
            {
                // With Microsoft.Data.Sqlite's default open mode, a missing database file is
                // created here, so DatabaseExists returns true after a successful construction.
                _connection.Open();

                // Set PRAGMAs using ExecuteNonQuery
                using (var command = _connection.CreateCommand())
                {
                    // All four statements run from one command. WAL lets readers continue while a
                    // write is in progress, busy_timeout makes a locked database wait up to 5000
                    // ms before failing, and NORMAL syncs less often than FULL. A negative
                    // cache_size is read as KiB, so -64000 asks for about 64,000 KiB of page
                    // cache.
                    command.CommandText = @"
                        PRAGMA journal_mode=WAL; 
                        PRAGMA busy_timeout=5000; 
                        PRAGMA synchronous=NORMAL; 
                        PRAGMA cache_size=-64000;";

                    command.ExecuteNonQuery(); // Execute as non-query
                }

                // Without a settings file, SettingsManager takes over the legacy AppSettings table
                // before InitializeDatabase drops it.
                SettingsManager.Load(this);

                // Initialize and Sanitize
                InitializeDatabase();
                // Must follow InitializeDatabase, because it deletes and updates rows in the
                // Accounts table that InitializeDatabase creates on a fresh file.
                SanitizeDatabase(); // Run automated self-healing on launch
            }
            catch (Exception ex)
            {
                FileLogger.Log($"CRITICAL DB ERROR: {ex.Message}");
                // The connection is disposed before rethrowing because the caller never receives
                // the instance and so could not close it; the bare throw keeps the original stack
                // trace.
                _connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only checks that the file is present, not that it holds the expected tables.
        /// </summary>
        public bool DatabaseExists()
        {
            return File.Exists(AppPaths.DbFile);
        }

        /// <summary>
        /// Static, so the path can be read without opening a connection.
        /// </summary>
        public static string ResolvedDbPath => AppPaths.DbFile;

        /// <summary>
        /// Can be run against any existing file: each CREATE uses IF NOT EXISTS and each added
        /// column is checked first, so a new file and an older one end with the same tables and
        /// columns. One command object is reused for every step, and the helpers clear its
        /// parameters between statements.
        /// </summary>
        private void InitializeDatabase()
        {
            lock (_dbLock)
            {
                using (var command = _connection.CreateCommand())
                {
                    // Accounts table definition...
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS Accounts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    server TEXT NOT NULL,
                    email TEXT NOT NULL,
                    ExecutableName TEXT,
                    ExecutablePath TEXT,
                    WindowTitle TEXT,
                    password TEXT,
                    lordname TEXT,
                    delay TEXT,
                    Proxy INTEGER,
                    AdditionalArguments TEXT,
                    FullCommandLine TEXT,
                    KeepAlive INTEGER,
                    Status TEXT,
                    ProcessId INTEGER,
                    SortOrder INTEGER,
                    LastLaunched DATETIME,
                    LastSeen DATETIME,
                    Alliance TEXT,
                    Notes TEXT,
                    NEATO_Note TEXT,
                    FaceUrl TEXT,
                    PrependGoals TEXT,
                    AppendGoals TEXT,
                    NextRunDate DATETIME,
                    UNIQUE(server, email) 
                    );";
                    // On an existing table this changes nothing, including the UNIQUE(server,
                    // email) rule, which only applies to tables created here.
                    command.ExecuteNonQuery();
                    Console.WriteLine("DB Init: Accounts table schema ensured.");

                    // 'Alliance' is now a real column — no JSON extraction needed.
                    TryAddColumn(command, "Accounts", "Autopilot", "INTEGER DEFAULT 0");
                    TryAddColumn(command, "Accounts", "RunScriptPath", "TEXT");

                    // Proxies table...
                    command.CommandText = "CREATE TABLE IF NOT EXISTS Proxies (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProxyAddress TEXT NOT NULL UNIQUE);";
                    command.ExecuteNonQuery();
                    Console.WriteLine("DB Init: Proxies table schema ensured.");

                    // PokeNEATO table...
                    command.CommandText = "CREATE TABLE IF NOT EXISTS PokeNEATO (Id INTEGER PRIMARY KEY AUTOINCREMENT, RequestType TEXT NOT NULL, RequestPayload TEXT NOT NULL, ReceivedTimestamp DATETIME DEFAULT CURRENT_TIMESTAMP, Status TEXT NOT NULL DEFAULT 'Pending', ErrorMessage TEXT);";
                    command.ExecuteNonQuery();
                    // The composite index serves queries that filter on Status and order or range
                    // on ReceivedTimestamp.
                    command.CommandText = "CREATE INDEX IF NOT EXISTS idx_pokeneato_status ON PokeNEATO(Status, ReceivedTimestamp);";
                    command.ExecuteNonQuery();
                    Console.WriteLine("DB Init: PokeNEATO table schema ensured.");

                    // Scheduled Tasks table
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS ScheduledTasks (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Server TEXT NOT NULL,
                    TargetScope TEXT DEFAULT 'ANY',
                    Action TEXT NOT NULL,
                    Payload TEXT,
                    IntervalMinutes INTEGER NOT NULL,
                    NextRunTime DATETIME NOT NULL,
                    IsActive INTEGER DEFAULT 1
                );";
                    command.ExecuteNonQuery();
                    Console.WriteLine("DB Init: ScheduledTasks table schema ensured.");

                    // safely try to ADD the new column if they are upgrading an older db
                    try
                    {
                        // A fresh table already has TargetScope from the CREATE above, so the
                        // ALTER only runs on older files. The catch swallows any exception from
                        // the check or the ALTER and lets initialization go on.
                        TryAddColumn(command, "ScheduledTasks", "TargetScope", "TEXT DEFAULT 'ANY'");
                    }
                    catch { Console.WriteLine("TargetScope column already exists or DB is locked."); }

                    // Drop the legacy AppSettings table
                    using (var dropCmd = _connection.CreateCommand())
                    {
                        // Runs after SettingsManager.Load in the constructor; moving it earlier
                        // would remove the legacy table before its values could be read.
                        dropCmd.CommandText = "DROP TABLE IF EXISTS AppSettings;";
                        dropCmd.ExecuteNonQuery();
                        Console.WriteLine("DB Init: Legacy AppSettings table purged from database.");
                        Console.WriteLine("Database schema initialization/verification complete.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs once at startup under the same lock as all other work, so no account write can slip
        /// in between the delete and the timestamp reset.
        /// </summary>
        private void SanitizeDatabase()
        {
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    // 1. Delete Grid Divider rows
                    cmd.CommandText = "DELETE FROM Accounts WHERE Email LIKE '%:%' OR Email LIKE '%.exe' OR Email IS NULL OR TRIM(Email) = '';";
                    int deleted = cmd.ExecuteNonQuery();

                    // 2. Clear corrupted future timestamps across the whole table
                    // If a date is more than 5 minutes in the future, it's a system clock artifact
                    cmd.CommandText = @"
                UPDATE Accounts 
                SET LastSeen = datetime('now'), 
                    LastLaunched = datetime('now', '-1 day'),
                    Status = 'Stopped'
                WHERE LastSeen > datetime('now', '+5 minutes') 
                   OR LastLaunched > datetime('now', '+5 minutes');";

                    // The value returned is the number of rows changed; a row where both
                    // timestamps were in the future still counts once.
                    int fixedCount = cmd.ExecuteNonQuery();

                    // Writes a line only when either step changed something, so a clean database
                    // prints nothing.
                    if (deleted > 0 || fixedCount > 0)
                    {
                        Console.WriteLine($"[DatabaseManager] SANITIZER: Purged {deleted} records and fixed {fixedCount} future timestamps.");
                    }
                }
            }
        }

        // Call this manually if you need to fix an existing database without restarting
        public int RepairFutureTimestamps()
        {
            // Runs the same UPDATE as the second step of SanitizeDatabase, but returns the number
            // of rows it reset instead of printing it.
            lock (_dbLock)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = @"
                        UPDATE Accounts 
                        SET LastSeen = datetime('now'), 
                            LastLaunched = datetime('now', '-1 day'),
                            Status = 'Stopped'
                        WHERE LastSeen > datetime('now', '+5 minutes') 
                           OR LastLaunched > datetime('now', '+5 minutes');";
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clears leftover parameters because the command may be reused. Returns true when
        /// sqlite_master holds a table with exactly that name; views and indexes with that name do
        /// not count.
        /// </summary>
        private bool TableExists(SqliteCommand command, string tableName)
        {
            command.Parameters.Clear(); // Ensure parameters are clear
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$tableName;";
            command.Parameters.AddWithValue("$tableName", tableName);
            return command.ExecuteScalar() != null;
        }

        private bool ColumnExists(SqliteCommand command, string tableName, string columnName)
        {
            command.Parameters.Clear(); // Ensure parameters are clear

            command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($tableName) WHERE name = $columnName;";
            command.Parameters.AddWithValue("$tableName", tableName);
            command.Parameters.AddWithValue("$columnName", columnName);
            object result = command.ExecuteScalar();
            return result != null && Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// Does nothing when the column is already present, so repeated startups do not fail on a
        /// duplicate column. Table, column and definition are pasted straight into the SQL because
        /// ALTER TABLE cannot take bound identifiers, so callers pass fixed text only.
        /// </summary>
        private void TryAddColumn(SqliteCommand command, string tableName, string columnName, string columnDefinition)
        {
            if (!ColumnExists(command, tableName, columnName))
            {
                // Removes the two parameters left on the command by ColumnExists before the ALTER
                // statement, which has no placeholders, runs on the same command.
                command.Parameters.Clear(); // Clear parameters before executing
                command.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
                Console.WriteLine($"DB Init: Executing: {command.CommandText}");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Tries the rename first. If SQLite rejects it, for example because the old column does
        /// not exist, it falls back to adding the new column with the given definition. In that
        /// fallback no data is copied from the old column, and exceptions other than
        /// SqliteException are not caught.
        /// </summary>
        private void TryRenameColumn(SqliteCommand command, string tableName, string oldColumnName, string newColumnName, string columnDefinitionForAddIfRenameFails)
        {
            command.Parameters.Clear(); // Clear parameters for the rename operation
            try
            {
                command.CommandText = $"ALTER TABLE {tableName} RENAME COLUMN {oldColumnName} TO {newColumnName};";
                Console.WriteLine($"DB Init: Attempting to rename column {oldColumnName} to {newColumnName} in {tableName}...");
                command.ExecuteNonQuery();
                Console.WriteLine($"DB Init: Renamed column {oldColumnName} to {newColumnName}.");
            }
            catch (SqliteException ex) // More specific exception handling
            {
                Console.WriteLine($"DB Init: Failed to rename column {oldColumnName} to {newColumnName}. Error: {ex.Message}. Attempting to add {newColumnName}.");
                TryAddColumn(command, tableName, newColumnName, columnDefinitionForAddIfRenameFails);
            }
        }

        // Define this helper at the class level
        private int GetOrdinalSafe(SqliteDataReader reader, string columnName)
        {
            // Turns a missing column into -1 so the callers below can return a default instead of
            // throwing.
            try { return reader.GetOrdinal(columnName); }
            catch (IndexOutOfRangeException)
            {
                Console.WriteLine($"[[GetOrdinalSafe ERROR]]: Column '{columnName}' not found in AppSettings reader.");
                return -1;
            }
        }

        private string? GetStringSafe(SqliteDataReader reader, string columnName)
        {
            int ordinal = GetOrdinalSafe(reader, columnName);
            // Returns null when the column is missing or holds NULL. Other values go through
            // Convert.ToString, so an integer 5 comes back as "5".
            return ordinal < 0 || reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal));
        }

        private int GetIntSafe(SqliteDataReader reader, string columnName)
        {
            int ordinal = GetOrdinalSafe(reader, columnName);
            // Returns 0 when the column is missing or holds NULL. Text such as "12" converts to
            // 12, but non-numeric text makes Convert.ToInt32 throw.
            return ordinal < 0 || reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
        }

        // A null parameter value must go to SQLite as DBNull.
        private static object SafeParam(object? value) => value ?? DBNull.Value;

        // Helper to safely check if connection is unusable (prevents ObjectDisposedException logic)
        private bool IsConnectionUnusable()
        {
            // Checked before the connection state, so a disposed instance is reported as disposed
            // rather than as closed.
            if (_isDisposed)
            {
                Console.WriteLine("DatabaseManager: Attempted to use a disposed DatabaseManager instance.");
                return true;
            }
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                Console.WriteLine("DatabaseManager: Connection is null or not open.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is nothing to migrate or when any step fails. Otherwise it reads
        /// the first row, drops the table and returns the values, so a second call returns null. If
        /// the table exists but has no rows, it still drops the table and returns an AppSettings
        /// with only its constructor defaults.
        /// </summary>
        public AppSettings GetLegacyAppSettings()
        {
            lock (_dbLock)
            {
                try
                {
                    // 1. Check if the AppSettings table still exists
                    using (var checkCmd = _connection.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='AppSettings';";
                        // A count of zero means the table was already migrated, or was dropped by
                        // InitializeDatabase.
                        if (Convert.ToInt64(checkCmd.ExecuteScalar()) == 0)
                            return null; // Table already migrated and dropped!
                    }

                    var settings = new AppSettings();
                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM AppSettings LIMIT 1;";
                        using (var reader = cmd.ExecuteReader())
                        {
                            // These local helpers capture the reader, and each swallows any error.
                            // A missing column or a NULL in an integer column makes
                            // Convert.ToInt32 throw, so the default is used instead; for example,
                            // an absent LogLevelToStore gives 1. For strings, a NULL becomes ""
                            // through DBNull.ToString.
                            string GetStr(string col) { try { return reader[col]?.ToString() ?? ""; } catch { return ""; } }
                            int GetInt(string col, int def) { try { return Convert.ToInt32(reader[col]); } catch { return def; } }
                            // Only the stored value 1 counts as true; 0, 2 or -1 all give false.
                            bool GetBool(string col, bool def) { try { return Convert.ToInt32(reader[col]) == 1; } catch { return def; } }

                            if (reader.Read())
                            {
                                settings.DefaultExecutablePath = GetStr("DefaultExecutablePath");
                                settings.GlobalAdditionalArguments = GetStr("GlobalAdditionalArguments");
                                settings.DefaultKeepAliveForNew = GetBool("DefaultKeepAliveForNew", true);
                                settings.EnableFileLogging = GetBool("EnableFileLogging", true);
                                settings.LogLevelToStore = GetInt("LogLevelToStore", 1);
                                settings.MonitoringIntervalSeconds = GetInt("MonitoringIntervalSeconds", 15);
                                settings.EnableAutoStart = GetBool("EnableAutoStart", true);
                                settings.EnableAutoStop = GetBool("EnableAutoStop", true);
                                settings.DefaultSortOrderForNew = GetInt("DefaultSortOrderForNew", 999);
                                settings.NEATOKey = GetStr("NEATOKey");
                                settings.LaunchDelayMs = GetInt("LaunchDelayMs", 1000);
                                settings.ProcessCooldownSeconds = GetInt("ProcessCooldownSeconds", 5);
                                settings.ProxyCooldownSeconds = GetInt("ProxyCooldownSeconds", 12);
                                settings.EnableBetaUpdates = GetBool("EnableBetaUpdates", false);
                                settings.AutoStopMinutes = GetInt("AutoStopMinutes", 60);
                                settings.EnableDailyReboot = GetBool("EnableDailyReboot", false);
                                // An empty or missing value falls back to "04:00", so an empty
                                // string is never stored here.
                                settings.DailyRebootTime = GetStr("DailyRebootTime") == "" ? "04:00" : GetStr("DailyRebootTime");
                                settings.UseAutopilot = GetBool("UseAutopilot", false);
                                // An empty or missing value falls back to "1280x720", the same way
                                // as DailyRebootTime.
                                settings.RescueResolution = GetStr("RescueResolution") == "" ? "1280x720" : GetStr("RescueResolution");
                                settings.DisableTaskbarFlashing = GetBool("DisableTaskbarFlashing", false);
                                settings.StartWithWindows = GetBool("StartWithWindows", false);
                                settings.EnableKeepAliveTask = GetBool("EnableKeepAliveTask", false);
                                settings.FlashDataPath = GetStr("FlashDataPath");
                                // -1 is the default for both window coordinates when the column is
                                // absent or unreadable.
                                settings.WindowX = GetInt("WindowX", -1);
                                settings.WindowY = GetInt("WindowY", -1);
                                settings.WindowWidth = GetInt("WindowWidth", 1200);
                                settings.WindowHeight = GetInt("WindowHeight", 800);
                                settings.IsMaximized = GetBool("IsMaximized", false);
                            }
                        }
                    }

                    // 2. CRITICAL: Destroy the legacy table now that we own the state!
                    using (var dropCmd = _connection.CreateCommand())
                    {
                        // Dropped only after the row has been read. If anything before this point
                        // throws, the catch returns null and the table stays, so a later call can
                        // try again.
                        dropCmd.CommandText = "DROP TABLE IF EXISTS AppSettings;";
                        dropCmd.ExecuteNonQuery();
                        Console.WriteLine("[Migration] Legacy AppSettings table successfully assimilated and destroyed.");
                    }

                    return settings; // Send them to SettingsManager for safety
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Migration Error] Failed to extract legacy settings: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Rejects null with false. Otherwise it writes through SettingsManager.Save, and any
        /// exception from that call reaches the caller, since nothing here catches it.
        /// </summary>
        public bool SaveAppSettings(AppSettings settings)
        {
            if (settings == null) return false;

            // Just route directly to the bulletproof JSON file!
            SettingsManager.Save(settings);
            return true; // Always returns true now since it's file-based
        }

        public void AddOrUpdateAccount(ProcessEntry entry)
        {
            // A blank or placeholder email would make a row that SanitizeDatabase deletes on the
            // next start. Such calls are logged with a stack trace and dropped without throwing.
            if (string.IsNullOrWhiteSpace(entry.Email) || entry.Email == "unknown_email")
            {
                Console.WriteLine($"[DB BLOCKED] AddOrUpdateAccount Attempted to save empty email for Server: {entry.Server}");
                Console.WriteLine($"[STACK TRACE] {Environment.StackTrace}");
                return;
            }
            lock (_dbLock) // Ensure thread-safe access
            {
                using (var command = _connection.CreateCommand())
                {
                    // 'Alliance' is included — it's now a first-class column, not extracted from FullCommandLine.
                    command.CommandText = @"
                INSERT INTO Accounts (
                    Server, Email, ExecutableName, ExecutablePath, WindowTitle, Password, 
                    Lordname, Delay, Proxy, Autopilot, AdditionalArguments, KeepAlive, 
                    SortOrder, LastLaunched, LastSeen, Notes, NEATO_Note,
                    AppendGoals, PrependGoals, RunScriptPath, Alliance, FaceUrl
                ) VALUES (
                    $server, $email, $execName, $execPath, $title, $pass, 
                    $lord, $delay, $proxy, $autopilot, $args, $keepAlive, 
                    $sort, $lastLaunched, $lastSeen, $notes, $neatoNote,
                    $appendGoals, $prependGoals, $runScript, $alliance, $faceUrl
                )
                ON CONFLICT(Server, Email) DO UPDATE SET
                    ExecutableName = excluded.ExecutableName,
                    ExecutablePath = excluded.ExecutablePath,
                    WindowTitle = excluded.WindowTitle,
                    Password = excluded.Password,
                    Lordname = excluded.Lordname,
                    Delay = excluded.Delay,
                    Proxy = excluded.Proxy,
                    Autopilot = excluded.Autopilot,
                    AdditionalArguments = excluded.AdditionalArguments,
                    KeepAlive = excluded.KeepAlive,
                    SortOrder = excluded.SortOrder,
                    LastLaunched = excluded.LastLaunched,
                    LastSeen = excluded.LastSeen,
                    Notes = excluded.Notes,
                    NEATO_Note = excluded.NEATO_Note,
                    AppendGoals = excluded.AppendGoals,
                    PrependGoals = excluded.PrependGoals,
                    RunScriptPath = excluded.RunScriptPath,
                    Alliance = excluded.Alliance,
                    FaceUrl = excluded.FaceUrl;";

                    command.Parameters.AddWithValue("$server", entry.Server);
                    command.Parameters.AddWithValue("$email", entry.Email); // Explicitly passed now
                    command.Parameters.AddWithValue("$execPath", entry.ExecutablePath ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$title", entry.WindowTitle ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$pass", entry.Password ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$lord", entry.Lordname ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$delay", entry.Delay ?? (object)DBNull.Value);
                    // Booleans are stored as 1 or 0, the same encoding GetLegacyAppSettings reads
                    // back with == 1.
                    command.Parameters.AddWithValue("$proxy", entry.Proxy ? 1 : 0);
                    command.Parameters.AddWithValue("$autopilot", entry.Autopilot ? 1 : 0);
                    command.Parameters.AddWithValue("$args", entry.AdditionalArguments ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$keepAlive", entry.KeepAlive ? 1 : 0);
                    // SortOrder is bound directly without a DBNull fallback.
                    command.Parameters.AddWithValue("$sort", entry.SortOrder);
                    command.Parameters.AddWithValue("$lastLaunched", entry.LastLaunched ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$lastSeen", entry.LastSeen ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$notes", entry.Notes ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$neatoNote", entry.NEATO_Note ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$appendGoals", entry.AppendGoals ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$prependGoals", entry.PrependGoals ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$alliance", entry.Alliance ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$faceUrl", entry.FaceUrl ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$execName", entry.ExecutableName ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$runScript", entry.RunScriptPath ?? (object)DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false when the email is rejected or when no row has the given Id, and throws
        /// when the account itself is null. Server, Email and RunScriptPath are not written, so
        /// they keep their stored values.
        /// </summary>
        public bool UpdateAccount(ProcessEntry account)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));

            if (string.IsNullOrWhiteSpace(account.Email) || account.Email == "unknown_email")
            {
                Console.WriteLine($"[DB BLOCKED] UpdateAccount Prevented saving empty email for Server: {account.Server}");
                Console.WriteLine($"[STACK TRACE] {Environment.StackTrace}");
                return false;
            }

            lock (_dbLock)
            {
                using (var command = _connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite accepts @ parameter prefixes as well as $. AutoPilot
                    // matches the Autopilot column because SQLite identifiers ignore case.
                    command.CommandText = @"
                UPDATE Accounts SET 
                    ExecutableName = @executableName, 
                    Password = @password, 
                    Lordname = @lordname,
                    Delay = @delay, 
                    WindowTitle = @windowTitle, 
                    Proxy = @proxy, 
                    AutoPilot = @autopilot,
                    AdditionalArguments = @additionalArguments,
                    KeepAlive = @keepAlive, 
                    Status = @status, 
                    ProcessId = @processId, 
                    LastLaunched = @lastLaunched, 
                    LastSeen = @lastSeen,
                    ExecutablePath = @executablePath, 
                    NEATO_Note = @neatoNote, 
                    FullCommandLine = @fullCommandLine, 
                    SortOrder = @sortOrder,
                    NextRunDate = @nextRunDate,
                    FaceUrl = @faceUrl, 
                    Notes = @notes, 
                    PrependGoals = @prependGoals, 
                    AppendGoals = @appendGoals,
                    Alliance = @alliance
                WHERE Id = @id;";

                    // The row is matched only by Id, so an account whose Id was never loaded from
                    // the database updates nothing.
                    command.Parameters.AddWithValue("@id", account.Id);
                    command.Parameters.AddWithValue("@executableName", account.ExecutableName ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@password", account.Password ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@lordname", account.Lordname ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@delay", account.Delay ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@windowTitle", account.WindowTitle ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@proxy", account.Proxy ? 1 : 0);
                    command.Parameters.AddWithValue("@autopilot", account.Autopilot ? 1 : 0);
                    command.Parameters.AddWithValue("@additionalArguments", account.AdditionalArguments ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@keepAlive", account.KeepAlive ? 1 : 0);
                    command.Parameters.AddWithValue("@status", account.Status ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@processId", account.ProcessId ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@lastLaunched", account.LastLaunched ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@lastSeen", account.LastSeen ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@executablePath", account.ExecutablePath ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@neatoNote", account.NEATO_Note ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@fullCommandLine", account.FullCommandLine ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@sortOrder", account.SortOrder);
                    command.Parameters.AddWithValue("@nextRunDate", account.NextRunDate ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@faceUrl", account.FaceUrl ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@notes", account.Notes ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@prependGoals", account.PrependGoals ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@appendGoals", account.AppendGoals ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@alliance", account.Alliance ?? (object)DBNull.Value);

                    // ExecuteNonQuery returns the number of rows changed, which is 1 when the Id
                    // exists and 0 otherwise.
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }
    }
}
