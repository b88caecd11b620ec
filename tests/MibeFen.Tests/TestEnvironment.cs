using System;
using System.IO;

namespace MibeFen.Tests
{
    internal static class TestEnvironment
    {
        private static bool _done;

        // The stand-in bot executable under stubs/, seen from the test build's output folder.
        public static string StandIn => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/fake-bot.sh"));

        // AppPaths lives under the user's application data: point that at a fresh folder once.
        public static void Init()
        {
            lock (typeof(TestEnvironment))
            {
                if (_done) return;
                _done = true;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "mibefen-tests-" + Guid.NewGuid().ToString("N")));
                SQLitePCL.Batteries_V2.Init();
                AppPaths.Initialize();
            }
        }
    }
}
