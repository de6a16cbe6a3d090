/*
 * Runs cleanup on a pool thread so the caller is not blocked: it first asks adb to stop its
 * server, then kills every other process whose executable path begins with baseDir.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TorleRel
{
    static class BridgeProcessCleanup
    {
        // หยุด adb server และปิดโปรเซสที่รันจากโฟลเดอร์โปรแกรมซึ่งค้างจากครั้งก่อน (ทำงานเบื้องหลัง)
        public static void Start(string baseDir, string adbPath)
        {
            Task.Run(() =>
            {
                try
                {
                    using (Process adb = Process.Start(new ProcessStartInfo(adbPath, "kill-server") { CreateNoWindow = true, UseShellExecute = false }))
                    {
                        // Waits at most five seconds; if adb cannot be started, the exception is
                        // swallowed and the process sweep still runs.
                        adb.WaitForExit(5000);
                    }
                }
                catch { }

                int currentId = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        // baseDir is matched as a plain case-insensitive prefix, so a trailing
                        // separator confines the match to that folder; processes whose main module
                        // cannot be read throw and are skipped.
                        if (process.Id != currentId && process.MainModule.FileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            process.Kill();
                    }
                    catch { }
                }
            });
        }
    }
}
