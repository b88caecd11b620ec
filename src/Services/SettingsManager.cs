using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>Loads and saves AppSettings as botfather_Settings.json in AppPaths.Data, where BackupService copies it from.</summary>
    public static class SettingsManager
    {
        private static readonly object _lock = new object();
        public static string SettingsFile => Path.Combine(AppPaths.Data, "botfather_Settings.json");

        public static AppSettings Load(DatabaseManager? db = null)
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(SettingsFile))
                        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
                    // No settings file yet: settings kept in the old AppSettings table are taken over and saved here.
                    var legacy = db?.GetLegacyAppSettings();
                    if (legacy != null) { Save(legacy); return legacy; }
                }
                catch (Exception ex)
                {
                    FileLogger.Log(LogLevel.Error, $"Failed to read settings: {ex.Message}", nameof(SettingsManager), ex);
                }
                return new AppSettings();
            }
        }

        public static void Save(AppSettings settings)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(AppPaths.Data);
                string tmp = SettingsFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
                File.Move(tmp, SettingsFile);
            }
        }

        public static void LoadFormLayout(Form form, string key, AppSettings settings)
        {
            if (settings.FormLayouts == null || !settings.FormLayouts.TryGetValue(key, out var l)) return;
            form.StartPosition = FormStartPosition.Manual;
            if (l.X >= 0 && l.Y >= 0) form.Location = new Point(l.X, l.Y);
            form.Size = new Size(l.Width, l.Height);
            if (l.State == (int)FormWindowState.Maximized) form.WindowState = FormWindowState.Maximized;
        }

        public static void SaveFormLayout(Form form, string key, AppSettings settings)
        {
            if (form.WindowState == FormWindowState.Minimized) return;
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            if (settings.FormLayouts == null) settings.FormLayouts = new Dictionary<string, WindowLayout>();
            settings.FormLayouts.TryGetValue(key, out var old);
            settings.FormLayouts[key] = new WindowLayout
            {
                X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height,
                State = (int)form.WindowState, CustomData = old?.CustomData ?? ""
            };
            Save(settings);
        }
    }
}
