/*
 * Exercises the bridge end to end on Mono: a shell script named chrome.exe, placed where Mono
 * resolves LocalApplicationData, writes its arguments to a .args file that each test polls for.
 * The tests cover URL selection, deferral to a live updater, the update helper's copy-and-restart,
 * and cleanup of adb and of processes from the app folder. Every test shares the app directory, so
 * the constructor clears its state files first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorleRel
{
    public class BridgeTests
    {
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string StatePath = Path.Combine(AppDir, "bridge_state.json");
        static readonly string DebugLogPath = Path.Combine(AppDir, "bridge_debug.log");
        /// <summary>
        /// Path of the file the chrome.exe script writes its arguments into.
        /// </summary>
        readonly string chromeArgsPath;

        // A fake chrome.exe under a new XDG_DATA_HOME (Mono's LocalApplicationData) records its arguments.
        public BridgeTests()
        {
            string dataHome = NewDir();
            string chrome = Directory.CreateDirectory(Path.Combine(dataHome, "Google/Chrome/Application")).FullName + "/chrome.exe";
            // The script writes to a .tmp file and then renames it, so a reader never sees a
            // partly written .args file.
            File.WriteAllText(chrome, "#!/bin/sh\necho \"$@\" > \"$0.tmp\"; mv \"$0.tmp\" \"$0.args\"\n");
            Process.Start("chmod", "+x " + chrome).WaitForExit();
            chromeArgsPath = chrome + ".args";
            // On Mono, LocalApplicationData follows XDG_DATA_HOME, which makes
            // FindGoogleChromeStatic find this script.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // Removing these files gives each test default URL sources and no leftover update
            // state or log.
            foreach (string name in new[] { "SERVER_URL.txt", ".bridge_config.json", "bridge_state.json", "bridge_debug.log" })
                File.Delete(Path.Combine(AppDir, name));
        }

        [Fact]
        public void StartLogsAndOpensWebAppWithHwid()
        {
            using (Process app = Process.Start(Path.Combine(AppDir, "TorleRel.exe"), "http://127.0.0.1:5000"))
            {
                try
                {
                    // The launched copy appends /app?hwid= and a 16-digit uppercase hex id to the
                    // server URL given as its argument.
                    Assert.Matches("^--app=http://127\\.0\\.0\\.1:5000/app\\?hwid=[0-9A-F]{16}$", WaitFor(chromeArgsPath).Trim());
                    Assert.Contains("Launching BridgeAppContext...", File.ReadAllText(DebugLogPath));
                }
                finally { app.Kill(); }
            }
        }

        [Fact]
        public void LaterUrlSourcesWinAndNonHttpServerUrlIsIgnored()
        {
            // A non-http SERVER_URL.txt is ignored, so the default localhost:3000 is used; each
            // later source then overrides the one before it: the file, then .bridge_config.json,
            // then a command-line argument.
            File.WriteAllText(Path.Combine(AppDir, "SERVER_URL.txt"), "ftp://ignored");
            Assert.StartsWith("--app=http://localhost:3000/app?hwid=", Launch());
            File.WriteAllText(Path.Combine(AppDir, "SERVER_URL.txt"), "http://server:1/");
            Assert.StartsWith("--app=http://server:1/app?hwid=", Launch());
            File.WriteAllText(Path.Combine(AppDir, ".bridge_config.json"), "{\"webUrl\": \"http://config:2\"}");
            Assert.StartsWith("--app=http://config:2/app?hwid=", Launch());
            Assert.StartsWith("--app=http://arg:3/app?hwid=", Launch("http://arg:3"));
        }

        [Fact]
        public void SecondCopyDefersToLiveUpdaterAndOpensWebAppOnlyWhenNotUpdating()
        {
            // Holds the named single-instance mutex for the whole test, so each Main call runs as
            // a second copy.
            using (new Mutex(true, "Global\\TorleRel_SingleInstance_Mutex_SYNOLOR"))
            {
                // This pid is the test process itself and is alive, so Main defers and writes no
                // debug log.
                File.WriteAllText(StatePath, "{\"status\":\"updating\",\"msg\":\"x\",\"pid\":" + Process.GetCurrentProcess().Id + "}");
                RunMain();
                Assert.False(File.Exists(DebugLogPath));

                // No process has id int.MaxValue, so Main goes on and logs, yet the test still
                // expects Chrome not to be launched.
                File.WriteAllText(StatePath, "{\"status\":\"updating\",\"msg\":\"x\",\"pid\":" + int.MaxValue + "}");
                RunMain();
                Assert.True(File.Exists(DebugLogPath));
                Assert.False(File.Exists(chromeArgsPath));

                // With no state file, the second copy opens the web app.
                File.Delete(StatePath);
                RunMain();
                Assert.StartsWith("--app=http://localhost:3000/app?hwid=", WaitFor(chromeArgsPath));
            }
        }

        [Fact]
        public async Task UpdateHelperReplacesInstalledCopyAndRestartsItAsTrial()
        {
            string installed = NewDir();
            string state = Path.Combine(installed, "bridge_state.json");
            try
            {
                // The running copy is not the helper's child, as in a real update.
                var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true });
                int runningId = int.Parse(shell.StandardOutput.ReadLine());
                var helper = Task.Run(() => BridgeUpdateTransaction.TryRunHelper(new[] { "--update-helper", runningId.ToString(), installed }));
                // While the state reads "updating", the helper is still waiting, so no file has
                // been copied yet.
                Assert.Contains("\"updating\"", WaitFor(state));
                Assert.False(File.Exists(Path.Combine(installed, "TorleRel.exe")));
                Assert.True(await helper);
                // Once the helper returns, the old process must be gone, so looking it up throws.
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(runningId));
                // The restarted --trial copy adds updated= with the assembly's product version
                // after the hwid.
                Assert.Matches("\\?hwid=[0-9A-F]{16}&updated=1\\.0\\.0", WaitFor(chromeArgsPath));
                // Gives the trial start up to 10 seconds to delete the state file.
                for (int i = 0; i < 100 && File.Exists(state); i++) Thread.Sleep(100);
                Assert.False(File.Exists(state));
            }
            finally { Process.Start("pkill", "-f " + installed).WaitForExit(); }
        }

        [Fact]
        public void CleanupStopsAdbServerAndProcessesFromAppFolder()
        {
            string appFolder = NewDir();
            // A copy of sleep inside the folder has an executable path under it, so cleanup must
            // kill it, while the system sleep must survive.
            File.Copy("/bin/sleep", Path.Combine(appFolder, "sleep"));
            Process.Start("adb", "start-server").WaitForExit();
            using (Process stale = Process.Start(Path.Combine(appFolder, "sleep"), "30"))
            using (Process other = Process.Start("sleep", "30"))
            {
                // The trailing slash keeps the prefix match to this folder only.
                BridgeProcessCleanup.Start(appFolder + "/", "adb");
                Assert.True(stale.WaitForExit(15000));
                Assert.False(other.HasExited);
                other.Kill();
            }
            // Port 5037 is adb's default server port; after kill-server the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5037));
        }

        /// <summary>
        /// Deletes the previous arguments file so the wait only returns the result of this launch.
        /// </summary>
        string Launch(params string[] args)
        {
            File.Delete(chromeArgsPath);
            Program.LaunchSmartAppStandalone(args);
            return WaitFor(chromeArgsPath);
        }

        static void RunMain(params string[] args)
        {
            // Main is not public, so it is found and invoked through reflection.
            typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        static string WaitFor(string path)
        {
            // Polls every 100 ms for up to 30 seconds until the file exists and is not empty, then
            // reads it anyway.
            for (int i = 0; i < 300 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        static string NewDir()
        {
            // Each call creates a new uniquely named folder under the temp directory.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
