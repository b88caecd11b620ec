using System;
using System.IO;
using MibeFen;
using MibeFen.Models;
using MibeFen.Services;
using Xunit;

namespace MibeFen.Tests
{
    public class FoundationTests
    {
        static FoundationTests() => TestEnvironment.Init();

        [Fact]
        public void DatabaseManagerCreatesItsDatabaseAndReadsBackASavedAccount()
        {
            using (var db = new DatabaseManager())
            {
                Assert.True(File.Exists(AppPaths.DbFile));
                db.AddOrUpdateAccount(new ProcessEntry { Server = "eu1", Email = "Bot@Example.com", Notes = "first" });
                var saved = db.GetAccount("eu1", "bot@example.com");
                Assert.NotNull(saved);
                Assert.Equal("first", saved.Notes);
                Assert.True(db.DeleteAccount(saved.Id));
                Assert.Null(db.GetAccount(saved.Id));
            }
        }

        [Fact]
        public void SettingsManagerSavesAndLoadsSettings()
        {
            var settings = new AppSettings { DefaultExecutablePath = "/opt/bot", LogLevelToStore = (int)LogLevel.Warning };
            settings.FormLayouts["queue"] = new WindowLayout { X = 5, Width = 640 };
            SettingsManager.Save(settings);
            var loaded = SettingsManager.Load();
            Assert.Equal("/opt/bot", loaded.DefaultExecutablePath);
            Assert.Equal(2, loaded.LogLevelToStore);
            Assert.Equal(640, loaded.FormLayouts["queue"].Width);
        }
    }
}
