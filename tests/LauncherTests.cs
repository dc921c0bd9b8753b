/*
 * Runs the built launcher end to end against a local content server. On the first run it must
 * download the served patcher files and then start the patcher. On the second run it must skip the
 * download and go straight to starting the patcher. The install folder is seeded from the
 * launcher's build output minus every file the server also serves, so those files can only arrive
 * by download. RunLauncher starts the launcher under mono with http_proxy pointing at the server
 * and returns everything it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AoHPatcher.Common;
using Xunit;

namespace AoHPatcher.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Root is four folders above the test output folder; both the stub server script and the
        /// served files are found from it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        static readonly string Served = Path.Combine(Root, "stubs", "www", "aoh", "CurrentPatcher");

        [Fact]
        public void LauncherUpdatesThePatcherFromTheServerThenStartsIt()
        {
            // Swaps the tests/bin part of the test output path for the launcher's bin folder, so
            // the launcher build under the same configuration is used.
            string built = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("DrataRen.WindowsPatcher.Launcher", "bin"));
            string install = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(install);
            foreach (string file in Directory.GetFiles(built))
                if (!File.Exists(Path.Combine(Served, Path.GetFileName(file))))
                    File.Copy(file, Path.Combine(install, Path.GetFileName(file)));

            var serverStart = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "content_server.py") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process server = Process.Start(serverStart))
            {
                try
                {
                    // The server's first line of output is taken as the port it listens on.
                    string proxy = "http://127.0.0.1:" + server.StandardOutput.ReadLine();

                    string first = RunLauncher(install, proxy);
                    Assert.Contains("Getting", first);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "AoHPatcher.exe")), File.ReadAllBytes(Path.Combine(install, "AoHPatcher.exe")));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "Ionic.Zip.dll")), File.ReadAllBytes(Path.Combine(install, "Ionic.Zip.dll")));
                    // The local patcher manifest must now carry the served version.
                    Assert.Equal(Manifest.LoadFromFile(Path.Combine(Served, "PatcherManifest.txt")).Version, Manifest.LoadFromFile(Path.Combine(install, "PatcherManifest.txt")).Version);
                    Assert.Contains("AoHPatcher started with: launch", first);

                    string second = RunLauncher(install, proxy);
                    // Local files now match the served ones, so no download message may appear.
                    Assert.DoesNotContain("Getting", second);
                    Assert.Contains("AoHPatcher started with: launch", second);
                }
                finally
                {
                    // Runs even when an assertion fails, so no server process or temporary install
                    // is left behind.
                    server.Kill();
                    Directory.Delete(install, true);
                }
            }
        }

        static string RunLauncher(string install, string proxy)
        {
            var start = new ProcessStartInfo("mono", "AoHLauncher.exe") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets mono resolve paths case-insensitively and with backslashes, as a
            // Windows program may use them.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["http_proxy"] = proxy;
            using (Process launcher = Process.Start(start))
            {
                // Output is read while waiting, so a full pipe cannot stall the launcher.
                Task<string> output = launcher.StandardOutput.ReadToEndAsync();
                // a launcher still running after this waits on a MessageBox
                bool exited = launcher.WaitForExit(60000);
                if (!exited)
                    launcher.Kill();
                // After a kill the stream closes, so Result returns and the captured output
                // explains the failure.
                Assert.True(exited, "the launcher did not finish: " + output.Result);
                return output.Result;
            }
        }
    }
}
