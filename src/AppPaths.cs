/*
 * Builds the application's folder layout under the user's roaming application-data folder and
 * creates it when asked. Initialize creates the base, Logs, Data, Backups and botdata folders,
 * then moves a database file found directly in the base folder into Data. The path fields are
 * computed once, when the type is initialized.
 */
using System;
using System.IO;

namespace MibeFen
{
    public static class AppPaths
    {
        public static void Initialize()
        {
            if (!Directory.Exists(Base)) Directory.CreateDirectory(Base);
            if (!Directory.Exists(Logs)) Directory.CreateDirectory(Logs);
            if (!Directory.Exists(Data)) Directory.CreateDirectory(Data);
            if (!Directory.Exists(Backups)) Directory.CreateDirectory(Backups);
            if (!Directory.Exists(BotData)) Directory.CreateDirectory(BotData);

            string oldDbPath = Path.Combine(Base, "MibeFen.db");
            // The move runs only when Data has no database yet, so an existing one is never
            // overwritten; if the move fails, the error is swallowed and the old file stays where
            // it was.
            if (File.Exists(oldDbPath) && !File.Exists(DbFile))
            {
                try
                {
                    File.Move(oldDbPath, DbFile);
                }
                catch { }
            }
        }

        public static string GetNewLogFileName()
        {
            // The timestamp goes down to the second, so two calls within the same second return
            // the same name.
            return Path.Combine(Logs, $"Log_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}.log");
        }
        
        /// <summary>
        /// Static initializers run in textual order, so Base must stay above the fields built from
        /// it, and Data must stay above DbFile, Scripts and BotData.
        /// </summary>
        public static readonly string Base = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MibeFen");
            
        public static readonly string Logs    = Path.Combine(Base, "Logs");
        public static readonly string Data    = Path.Combine(Base, "Data");
        public static readonly string Backups = Path.Combine(Base, "Backups");
        public static readonly string DbFile  = Path.Combine(Data, "MibeFen.db");
        public static readonly string Scripts = Path.Combine(Data, "Scripts");
        public static readonly string BotData = Path.Combine(Data, "botdata");
    }
}
