using System;
using System.IO;

namespace MibeFen.Tests
{
    internal static class TestEnvironment
    {
        private static bool _done;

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
