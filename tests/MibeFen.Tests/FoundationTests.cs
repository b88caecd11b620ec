using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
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

        [Fact]
        public void AStateScanKeepsAChunkThatCameBeforeChunkOneAndTheLevelsItDoesNotSend()
        {
            using (var db = new DatabaseManager())
            {
                // Field 1010 lies at x 210, y 1: state 1. Its level is known from a radius scan.
                db.ProcessMapData(new MapPayload { Server = "us24", Fields = new List<MapField> { new MapField { FieldId = 1010, FieldType = 11, FieldLevel = 7, Owner = "Keeper" } } });
                db.ProcessStateScanChunkBuffered("us24", 1, "[{\"id\":1011,\"userName\":\"Second\"}]", 2, 3);
                db.ProcessStateScanChunkBuffered("us24", 1, "[{\"id\":1010,\"userName\":\"Keeper\"}]", 1, 3);
                db.ProcessStateScanChunkBuffered("us24", 1, "[{\"id\":1012,\"userName\":\"Third\"}]", 3, 3);
                var levels = db.ExecuteRawQuery("us24", "SELECT fieldId, fieldLevel FROM MapData WHERE state = 1").Rows.Cast<DataRow>()
                    .ToDictionary(r => Convert.ToInt32(r["fieldId"]), r => Convert.ToInt32(r["fieldLevel"]));
                Assert.Equal(new[] { 1010, 1011, 1012 }, levels.Keys.OrderBy(k => k));
                Assert.Equal(7, levels[1010]);
            }
        }
    }
}
