/*
 * Backs up, restores and syncs the application's Data folder, with WinForms dialogs for
 * user-started operations and log-only reporting for automatic ones. A full backup first copies
 * the external Flash data folder into Data\#YAEB, then zips every file under AppPaths.Data into
 * AppPaths.Backups. Restore runs that path in reverse: it extracts to a temp folder, overlays Data
 * and pushes #YAEB back out. The light backup instead copies the SQLite database file, empties one
 * table in the copy, compacts it and saves the settings JSON. File work runs on Task.Run workers
 * through two shared helpers, CopyDirectory and CreateZipSafe, and failures inside that work are
 * logged or shown rather than rethrown.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>
    /// Holds no state of its own: paths come from AppPaths, and the only shared mutable object is
    /// the AppSettings passed in, whose LastFlashSync the full-backup and sync methods set after a
    /// successful run.
    /// </summary>
    public static class BackupService
    {
        /// <summary>
        /// Creates a full system backup including database, config, and Flash data.
        /// </summary>
        public static async Task CreateBackupAsync(AppSettings settings)
        {
            // The form is shown before the worker starts so status updates have a window; the
            // using disposes it only at method exit, after the explicit Close on either path.
            using var progressForm = new BackupProgressForm("Creating System Backup");
            progressForm.Show();

            try
            {
                FileLogger.Log("[Backup] Starting system-integrated backup...");

                await Task.Run(() =>
                {
                    // The yyyy-MM-dd_HH-mm-ss stamp gives names that sort by time; two runs in the
                    // same second get the same name, and FileMode.Create in CreateZipSafe replaces
                    // the first archive.
                    var dateStr = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    
                    // File name has no "_Full" suffix, as it is a user-triggered complete backup
                    var zipName = $"BotfatherBackup_{dateStr}.zip";
                    var fullBackupPath = Path.Combine(AppPaths.Backups, zipName);

                    // 1. Sync Flash Data to the local AppPaths.Data folder before zipping
                    if (!string.IsNullOrWhiteSpace(settings.FlashDataPath) && Directory.Exists(settings.FlashDataPath))
                    {
                        // Runs only when a Flash path is set and exists; otherwise the zip holds
                        // whatever #YAEB copy, if any, Data already has from earlier runs.
                        progressForm.UpdateStatus("Syncing Flash Data to internal storage...");
                        string internalFlashDir = Path.Combine(AppPaths.Data, "#YAEB");
                        // CopyDirectory overwrites same-named files but never deletes, so files
                        // removed from the Flash folder stay in the internal copy.
                        int synced = CopyDirectory(settings.FlashDataPath, internalFlashDir);
                        FileLogger.Log($"[Backup] Flash Data synced to {internalFlashDir}. Total: {synced}");
                    }

                    // 2. Zip the entire Data directory directly
                    progressForm.UpdateStatus("Finalizing Zip Archive (everything in Data/)...");
                    FileLogger.Log("[Backup] Zipping all contents from: " + AppPaths.Data);
                    // Entry names are relative to Data, so restore can extract the archive
                    // straight back over Data.
                    CreateZipSafe(AppPaths.Data, fullBackupPath);

                    FileLogger.Log("[Backup] ZIP compression finished successfully.");
                    // Set only after the zip finished without throwing; a failure above leaves the
                    // previous timestamp.
                    settings.LastFlashSync = DateTime.Now; // Mark sync as done
                });

                progressForm.Close();
                MessageBox.Show("Backup created successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Closed here as well, since the using disposes the form only after the error
                // dialog is dismissed.
                progressForm.Close();
                FileLogger.Log("[Backup] Error: " + ex.Message);
                MessageBox.Show("Backup Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the same Flash sync and zip as CreateBackupAsync, but with an AutoBackup_ name, no
        /// form or dialogs, and errors only logged with their exception object.
        /// </summary>
        public static async Task CreateSilentBackupAsync(AppSettings settings)
        {
            try
            {
                FileLogger.Log(LogLevel.Info, "[AutoBackup] Starting silent system backup...", "BackupService", null);

                await Task.Run(() =>
                {
                    var dateStr = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    var zipName = $"AutoBackup_{dateStr}.zip";
                    var fullBackupPath = Path.Combine(AppPaths.Backups, zipName);

                    if (!string.IsNullOrWhiteSpace(settings.FlashDataPath) && Directory.Exists(settings.FlashDataPath))
                    {
                        string internalFlashDir = Path.Combine(AppPaths.Data, "#YAEB");
                        CopyDirectory(settings.FlashDataPath, internalFlashDir);
                    }

                    CreateZipSafe(AppPaths.Data, fullBackupPath);
                    settings.LastFlashSync = DateTime.Now;
                });

                FileLogger.Log(LogLevel.Info, "[AutoBackup] Silent backup completed successfully.", "BackupService", null);
            }
            catch (Exception ex)
            {
                // Swallowed, so the returned task completes normally even when the backup failed;
                // the log is the only record of it.
                FileLogger.Log(LogLevel.Error, "[AutoBackup] Error: " + ex.Message, "BackupService", ex);
            }
        }

        /// <summary>
        /// Creates a light daily backup by snapshotting the DB and cleaning the snapshot
        /// (clearing the PokeNEATO table, then VACUUM). Copies the main config settings JSON.
        /// </summary>
        public static async Task CreateDailyLightBackupAsync()
        {
            try
            {
                FileLogger.Log(LogLevel.Info, "[AutoBackup] Starting daily light backup (DB Copy & Clean + Settings)...", "BackupService", null);

                await Task.Run(() =>
                {
                    // Minute resolution, so a second light backup within the same minute replaces
                    // the first through FileMode.Create.
                    var dateStr = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
                    var dbBackupPath = Path.Combine(AppPaths.Backups, $"AutoBackup_Light_{dateStr}.db");
                    var settingsBackupPath = Path.Combine(AppPaths.Backups, "botfather_Settings_Latest.json");

                    // 1. Fast snapshot file copy using shared read access
                    using (var source = new FileStream(AppPaths.DbFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var destination = new FileStream(dbBackupPath, FileMode.Create, FileAccess.Write))
                    {
                        // The source opens with FileShare.ReadWrite so the copy works while the
                        // app holds the live database open; the result is a raw byte copy of the
                        // file, not a SQLite-level backup.
                        source.CopyTo(destination);
                    }

                    // 2. Open copied DB snapshot file and clean it up (clear PokeNEATO and reclaim disk space)
                    string sqliteConnStr = $"Data Source={dbBackupPath};Pooling=False;";
                    // Only the copy is modified; Pooling=False makes disposing the connection
                    // close the file, so no pooled handle keeps the snapshot open.
                    using (var conn = new SqliteConnection(sqliteConnStr))
                    {
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        // VACUUM rebuilds the file without the freed pages, so clearing PokeNEATO
                        // actually shrinks the snapshot on disk.
                        cmd.CommandText = "DELETE FROM PokeNEATO; VACUUM;";
                        cmd.ExecuteNonQuery();
                    }

                    // 3. Copy the single persistent settings file (overwriting prev day's backup)
                    var currentSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "botfather_Settings.json");
                    // Looks next to the executable first, then in Data; if neither file exists, no
                    // settings copy is made and the run still logs success.
                    if (!System.IO.File.Exists(currentSettingsPath))
                    {
                        currentSettingsPath = Path.Combine(AppPaths.Data, "botfather_Settings.json");
                    }

                    if (System.IO.File.Exists(currentSettingsPath))
                    {
                        // Fixed target name, so only the latest settings copy is kept, while DB
                        // snapshots accumulate one per minute-stamped run.
                        System.IO.File.Copy(currentSettingsPath, settingsBackupPath, overwrite: true);
                    }

                });

                FileLogger.Log(LogLevel.Info, "[AutoBackup] Light backup & Settings copied successfully.", "BackupService", null);
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogLevel.Error, "[AutoBackup] Light Backup Error: " + ex.Message, "BackupService", ex);
            }
        }

        /// <summary>
        /// Creates the full system backup ZIP in the Backups folder (overwrite mode).
        /// </summary>
        public static async Task CreateSilentFullBackupAsync(AppSettings settings)
        {
            try
            {
                FileLogger.Log(LogLevel.Info, "[AutoBackup] Starting full system backup (Overwrite mode)...", "BackupService", null);

                await Task.Run(() =>
                {
                    // Fixed name: each run replaces the single full archive instead of adding a
                    // dated one.
                    var fullBackupPath = Path.Combine(AppPaths.Backups, "BotfatherBackup_Full_Latest.zip");
                    
                    if (!string.IsNullOrWhiteSpace(settings.FlashDataPath) && Directory.Exists(settings.FlashDataPath))
                    {
                        string internalFlashDir = Path.Combine(AppPaths.Data, "#YAEB");
                        CopyDirectory(settings.FlashDataPath, internalFlashDir);
                    }

                    // If full backup exists, delete it so we overwrite
                    if (System.IO.File.Exists(fullBackupPath))
                    {
                        // Removed before zipping, so if zipping then throws, no full archive is
                        // left until the next successful run.
                        System.IO.File.Delete(fullBackupPath);
                    }

                    CreateZipSafe(AppPaths.Data, fullBackupPath);
                    settings.LastFlashSync = DateTime.Now;
                });

                FileLogger.Log(LogLevel.Info, "[AutoBackup] Full backup completed successfully.", "BackupService", null);
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogLevel.Error, "[AutoBackup] Full Backup Error: " + ex.Message, "BackupService", ex);
            }
        }

        /// <summary>
        /// Overlays a zip from the backup methods onto Data, pushes its #YAEB folder to the Flash
        /// path, then restarts. preRestoreCleanup may be null; it runs on the worker thread before
        /// extraction.
        /// </summary>
        public static async Task RestoreBackupAsync(string backupFilePath, AppSettings settings, Action preRestoreCleanup)
        {
            using var progressForm = new BackupProgressForm("Restoring System Backup");
            progressForm.Show();

            try
            {
                await Task.Run(() =>
                {
                    progressForm.UpdateStatus("Stopping all active processes...");
                    // Runs before any copy so files the caller holds open in Data can be released;
                    // CopyDirectory would otherwise only log and skip locked files.
                    preRestoreCleanup?.Invoke();

                    progressForm.UpdateStatus("Extracting and overwriting data...");
                    FileLogger.Log("[Restore] Extracting " + backupFilePath + " to " + AppPaths.Data);
                    
                    // Ticks give a fresh folder per run, so extraction never meets existing files
                    // there.
                    string tempExtractDir = Path.Combine(Path.GetTempPath(), $"nr_{DateTime.Now.Ticks}");
                    try
                    {
                        // Extracting to temp first means an unreadable zip throws before any file
                        // in Data is touched. Files in Data that the archive lacks are left in
                        // place by the copy below.
                        ZipFile.ExtractToDirectory(backupFilePath, tempExtractDir);

                        // 1. Restore everything into the Data folder directly
                        CopyDirectory(tempExtractDir, AppPaths.Data);

                        // 2. Special Sync: Check if #YAEB was restored in Data, push to AppSettings.FlashDataPath
                        string tempFlashDir = Path.Combine(tempExtractDir, "#YAEB");
                        // The files are already in Data by now; this second copy needs a #YAEB
                        // folder in the archive and a configured path, which CopyDirectory creates
                        // if missing.
                        if (Directory.Exists(tempFlashDir) && !string.IsNullOrWhiteSpace(settings.FlashDataPath))
                        {
                            progressForm.UpdateStatus("Syncing restored Flash data to system...");
                            CopyDirectory(tempFlashDir, settings.FlashDataPath);
                        }
                    }
                    finally
                    {
                        // Runs on success and failure alike, so the temp folder is removed either way.
                        if (Directory.Exists(tempExtractDir)) Directory.Delete(tempExtractDir, true);
                    }
                });

                progressForm.Close();
                MessageBox.Show("Restore complete! Restarting...");
                // Application.Restart starts a new instance and closes this one, then
                // Environment.Exit(0) ends the process at once; neither runs when the restore
                // threw.
                Application.Restart();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                progressForm.Close();
                FileLogger.Log("[Restore] Error: " + ex.Message);
                MessageBox.Show("Restore Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Manually Syncs internal #YAEB folder to the configured Flash Data path.
        /// </summary>
        public static async Task SyncFlashDataAsync(AppSettings settings)
        {
            // Checked on the calling thread before any form exists, so a missing setting gives
            // only a dialog, with no log entry.
            if (string.IsNullOrWhiteSpace(settings.FlashDataPath) || !Directory.Exists(AppPaths.Data))
            {
                MessageBox.Show("Flash Data path is not configured or Data folder is missing.", "Sync Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using var progressForm = new BackupProgressForm("Syncing Flash Data");
            progressForm.Show();

            try
            {
                FileLogger.Log("[Sync] Manual Flash Sync started...");

                await Task.Run(() =>
                {
                    string internalFlashDir = Path.Combine(AppPaths.Data, "#YAEB");
                    // Thrown inside the worker so it reaches the catch below, which closes the
                    // form and shows the message.
                    if (!Directory.Exists(internalFlashDir))
                    {
                        throw new DirectoryNotFoundException("Internal #YAEB folder not found in Data directory.");
                    }

                    progressForm.UpdateStatus("Pushing internal data to Flash Player cache...");
                    // Runs the reverse of the backup copy: the internal folder goes out to the
                    // Flash path, overwriting same-named files there.
                    int synced = CopyDirectory(internalFlashDir, settings.FlashDataPath);
                    FileLogger.Log($"[Sync] Success. Synced {synced} files to {settings.FlashDataPath}");
                    settings.LastFlashSync = DateTime.Now;
                });

                progressForm.Close();
                MessageBox.Show("Flash Data sync completed successfully!", "Sync Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                progressForm.Close();
                FileLogger.Log("[Sync] Error: " + ex.Message);
                MessageBox.Show("Sync Failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recursively copies every file under sourceDir into targetDir with overwrite and returns
        /// the number copied. A file that fails is logged, skipped and not counted; an unreadable
        /// folder still throws out of GetFiles or GetDirectories.
        /// </summary>
        private static int CopyDirectory(string sourceDir, string targetDir)
        {
            int count = 0;
            // The \\?\ prefix lifts the 260-character path limit and needs an absolute path.
            // Already-prefixed paths pass unchanged, as in the recursive calls; Unix paths take no prefix.
            string extendedSource = sourceDir.StartsWith(@"\\?\") || Path.DirectorySeparatorChar == '/' ? sourceDir : @"\\?\" + Path.GetFullPath(sourceDir);
            string extendedTarget = targetDir.StartsWith(@"\\?\") || Path.DirectorySeparatorChar == '/' ? targetDir : @"\\?\" + Path.GetFullPath(targetDir);

            // CreateDirectory builds the whole missing chain, so a new destination such as an
            // unset-up Flash path works.
            if (!Directory.Exists(extendedTarget)) Directory.CreateDirectory(extendedTarget);

            foreach (string file in Directory.GetFiles(extendedSource))
            {
                try
                {
                    System.IO.File.Copy(file, Path.Combine(extendedTarget, Path.GetFileName(file)), true);
                    count++;
                    // count is local to each call and, during this loop, holds only this folder's
                    // files: a folder of 1200 files logs at 500 and 1000, while 400 files spread
                    // over three folders log nothing.
                    if (count % 500 == 0) FileLogger.Log($"[Backup] Progress: {count} Flash files copied...");
                }
                catch (Exception ex) { FileLogger.Log("[Backup] Skip file error: " + ex.Message); }
            }

            foreach (string subDir in Directory.GetDirectories(extendedSource))
            {
                // Subfolder totals are added after the file loop, so the return value covers the
                // whole tree.
                count += CopyDirectory(subDir, Path.Combine(extendedTarget, Path.GetFileName(subDir)));
            }
            return count;
        }

        /// <summary>
        /// Zips every file under sourceDirectoryName, walking folders with an explicit stack
        /// instead of recursion; a file that fails is logged and skipped, and empty folders get no
        /// entry since only files create entries.
        /// </summary>
        private static void CreateZipSafe(string sourceDirectoryName, string destinationArchiveFileName)
        {
            using var zipStream = new FileStream(destinationArchiveFileName, FileMode.Create);
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);

            // The unprefixed full path, used to cut each file path down to its entry name.
            string basePath = new DirectoryInfo(sourceDirectoryName).FullName;
            Stack<string> folders = new Stack<string>();
            folders.Push(sourceDirectoryName);

            while (folders.Count > 0)
            {
                string currentFolder = folders.Pop();
                // The prefix is added without resolving the path, so sourceDirectoryName should be
                // absolute. It is a Windows long-path prefix, so Unix paths go without it.
                string extendedFolder = currentFolder.StartsWith(@"\\?\") || Path.DirectorySeparatorChar == '/' ? currentFolder : @"\\?\" + currentFolder;

                foreach (string file in Directory.GetFiles(extendedFolder))
                {
                    try
                    {
                        // Strips the long-path prefix so the path lines up with basePath again.
                        string originalFile = file.Replace(@"\\?\", "");
                        // With basePath C:\App\Data, the file \\?\C:\App\Data\db\main.db becomes
                        // C:\App\Data\db\main.db, then \db\main.db after Substring, then the entry
                        // name db\main.db after trimming.
                        string relativePath = originalFile.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var entry = archive.CreateEntry(relativePath, CompressionLevel.Fastest);

                        using var entryStream = entry.Open();
                        // ReadWrite sharing lets files that other code holds open for writing,
                        // such as the live database, still be read.
                        using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        fileStream.CopyTo(entryStream);
                    }
                    catch (Exception ex) { FileLogger.Log("[Backup] Skipped file during zip: " + file + ". Error: " + ex.Message); }
                }

                // Subfolders come back already prefixed, so the prefix check above passes them
                // unchanged.
                foreach (string subDir in Directory.GetDirectories(extendedFolder))
                {
                    folders.Push(subDir);
                }
            }
        }
    }
}
