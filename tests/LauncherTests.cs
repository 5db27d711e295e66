/*
 * Checks end to end that the built launcher, run under Mono, unpacks the published setup into a
 * fresh SpdSetup_ folder under its temp path. The child process's temp folder is pointed at a new
 * directory, the test waits for the launcher to exit, and then it compares the unpacked file names
 * with the setup's publish folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SpdFlasher.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Runs the built Launcher.exe under Mono with no display. Starting the unpacked setup then
        /// fails, since it is a Windows program: that part is not asserted.
        /// </summary>
        [Fact]
        public void LauncherUnpacksTheSetupIntoANewTempFolder()
        {
            // The test output folder's parent names the build configuration: from
            // bin/Debug/<framework> this gives Debug, so the launcher and the setup are looked up
            // under the same configuration.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            string launcher = Path.Combine(TestPaths.RepoRoot(), "Launcher", "bin", configuration, "net48", "Launcher.exe");
            string publishedSetup = Path.Combine(TestPaths.RepoRoot(), "SpdFlasherSetup", "obj", configuration, "setup-publish");
            Assert.True(File.Exists(launcher), "Launcher.exe is built with the solution: " + launcher);
            string tempDir = Directory.CreateTempSubdirectory("launcher-").FullName;
            try
            {
                var start = new ProcessStartInfo("mono", $"\"{launcher}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
                // Mono takes its temp path from TMPDIR, so the unpacked folder lands in tempDir
                // and is removed in finally.
                start.Environment["TMPDIR"] = tempDir;
                start.Environment.Remove("DISPLAY");
                using (var process = Process.Start(start)!)
                {
                    // Both pipes are drained so the child cannot block on a full output buffer;
                    // what they hold is never used.
                    process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    Assert.True(process.WaitForExit(60000), "Launcher did not end");
                }

                string unpacked = Assert.Single(Directory.GetDirectories(tempDir, "SpdSetup_*"));
                Assert.True(File.Exists(Path.Combine(unpacked, "SpdFlasherSetup.exe")));
                // Only top-level file names are compared, not contents or subfolders, and
                // payload.zip is dropped from the unpacked side only.
                var expected = Directory.GetFiles(publishedSetup).Select(Path.GetFileName).OrderBy(n => n);
                var found = Directory.GetFiles(unpacked).Select(Path.GetFileName).Where(n => n != "payload.zip").OrderBy(n => n);
                Assert.Equal(expected, found);
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }
        }
    }
}
