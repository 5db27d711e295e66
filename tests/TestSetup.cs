using System;
using System.IO;
using Xunit;

// SessionState and SettingsStore are static and read the settings folder from the environment,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpdFlasher.Tests
{
    internal static class TestPaths
    {
        /// <summary>
        /// The checkout's root, found from the test's output folder.
        /// </summary>
        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SpdFlasher.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }
}
