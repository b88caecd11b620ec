/*
 * Starts the desktop app as a single instance, using a named mutex as the gate. The copy that gets
 * in sets up visual styles and TLS, creates the folders, loads settings, configures file logging
 * and looks for the bot's local data folder. It shows a setup dialog when the database file or the
 * default executable path is missing, and cancelling that dialog ends the run. Otherwise old
 * telemetry is purged and the main form runs. Exceptions that reach Main are shown in a message
 * box, and once the mutex is owned it is released on every exit path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;

namespace MibeFen
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (Mutex mutex = new Mutex(false, "MibeFen_SingleInstance_Mutex"))
            {
                bool owned;
                try
                {
                    // The wait lasts up to two seconds, so a copy that is just closing can release
                    // the mutex in time.
                    owned = mutex.WaitOne(TimeSpan.FromSeconds(2), false);
                }
                catch (AbandonedMutexException)
                {
                    // A copy that ended without releasing the mutex still hands ownership to this wait.
                    owned = true;
                }
                if (!owned)
                {
                    // The match must be exact, so a second copy started with --silent exits
                    // without showing the warning.
                    if (System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--silent")) return;
                    MessageBox.Show("The NEAT Botfather is already running!", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // This setting is process-wide and applies to later ServicePointManager-based
                    // connections.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // --- PATHS INITIALIZATION ---
                    AppPaths.Initialize();

                    var db = new DatabaseManager();

                    var settings = SettingsManager.Load(null);

                    // The level and flag are set before Initialize and before the first Log call.
                    FileLogger.MinimumLogLevel = settings.LogLevelToStore;
                    FileLogger.EnableFileLogging = settings.EnableFileLogging;

                    string newLogFile = $"log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
                    string logPath = Path.Combine(AppPaths.Logs, newLogFile);

                    if (settings.EnableFileLogging)
                    {
                        FileLogger.Initialize(logPath);
                    }

                    string currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
                    FileLogger.Log($"Application session started (Version: {currentVersion})");

                    // This runs before the setup check, so a discovered path is already saved when
                    // SettingsForm opens.
                    EnsureFlashDataPathDiscovered(settings);

                    // On a first run with no database file, or when no default executable is set,
                    // the setup dialog is shown before the main window.
                    if (!File.Exists(AppPaths.DbFile) || string.IsNullOrWhiteSpace(settings.DefaultExecutablePath))
                    {
                        var tempLog = new BindingList<ProcessEntry>();
                        // The monitor is given a throwaway list and a callback that discards
                        // messages, because no main window exists yet to display them.
                        var tempMonitor = new ProcessMonitorService(db, tempLog, settings, 
                            (lvl, msg, src, ex) => { /* No-op: No UI yet */ }); 
                        
                        using (var setupForm = new SettingsForm(settings, db, tempMonitor))
                        {
                            // Any result other than OK ends startup, and the finally block still
                            // releases the mutex.
                            if (setupForm.ShowDialog() != DialogResult.OK)
                            {
                                return;
                            }
                        }
                    }

                    SQLitePCL.Batteries_V2.Init();
                    db.PurgeOldTelemetry(1);

                    // This call blocks until the main form closes.
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Critical Error: {ex.Message}", "Error");
                }
                finally
                {
                    // This runs only in the branch where the mutex is owned, and it runs on the
                    // same thread that acquired it.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// The search runs only when the stored path is blank or no longer exists. It checks each
        /// profile folder under the shared-objects root for localhost\#YAEB, saves the first match,
        /// and otherwise logs a warning and tells the user how to create the folder. Errors are
        /// logged and not rethrown, so startup continues either way.
        /// </summary>
        private static void EnsureFlashDataPathDiscovered(AppSettings currentSettings)
        {
            if (string.IsNullOrWhiteSpace(currentSettings.FlashDataPath) || !Directory.Exists(currentSettings.FlashDataPath))
            {
                try
                {
                    string flashSharedPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Macromedia", "Flash Player", "#SharedObjects");

                    string foundPath = null;

                    if (Directory.Exists(flashSharedPath))
                    {
                        // GetDirectories does not promise an order, so when several profiles
                        // contain #YAEB, which one wins depends on the file system.
                        var dirs = Directory.GetDirectories(flashSharedPath);
                        foreach (var dir in dirs)
                        {
                            string potentialYaebPath = Path.Combine(dir, "localhost", "#YAEB");
                            if (Directory.Exists(potentialYaebPath))
                            {
                                foundPath = potentialYaebPath;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(foundPath))
                    {
                        currentSettings.FlashDataPath = foundPath ?? "";
                        // The path is saved at once, so later starts skip the search while the
                        // folder still exists.
                        SettingsManager.Save(currentSettings);
                        FileLogger.Log($"[Startup] Discovered and saved Flash Data Path: {foundPath}");
                    }
                    else
                    {
                        FileLogger.Log($"[Startup] Warning: Flash Data Path (#YAEB) not found. Prompting user.");
                        MessageBox.Show("The NEAT Botfather could not locate your local bot data folder.\n\nIf this is a new computer or you have never run the bot here before, please manually launch a bot once and let it load to the game screen.\n\nThis will generate the necessary Macromedia Flash Player data folders required to protect your accounts with the new Backup system.", 
                            "Initial Setup Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Log($"[Startup] Error searching for Flash data path: {ex.Message}");
                }
            }
        }
    }
}
