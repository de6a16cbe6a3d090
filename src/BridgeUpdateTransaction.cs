/*
 * Carries out an update from a helper copy started in the new version's folder. The helper records
 * "updating" with its own pid in bridge_state.json inside the install folder, waits for the old
 * process to exit, copies every file over it, writes "restarting" and starts the installed exe
 * with --trial. ConfigureTrial sets IsTrial from that flag, and ShouldDeferLaunch lets another
 * copy stand aside while the pid recorded as updating is alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorleRel
{
    static class BridgeUpdateTransaction
    {
        const string StateFileName = "bridge_state.json";

        public static bool IsTrial { get; private set; }

        // TorleRel.exe --update-helper <pid> <appDir>: รันจากโฟลเดอร์เวอร์ชันใหม่ แล้วคัดลอกทับ appDir
        public static bool TryRunHelper(string[] args)
        {
            // Normal starts return false here; helper mode expects the pid in args[1] and the
            // install folder in args[2].
            if (args.Length == 0 || args[0] != "--update-helper") return false;
            string appDir = args[2];
            string statePath = Path.Combine(appDir, StateFileName);
            // This is written before waiting, so a copy started meanwhile sees a live "updating"
            // pid and defers.
            WriteState(statePath, "updating", "กำลังอัปเดตโปรแกรม กรุณารอสักครู่...");
            try
            {
                // Mono's WaitForExit does not wait for a process that is not our child, so poll
                using (Process running = Process.GetProcessById(int.Parse(args[1])))
                    while (!running.HasExited) Thread.Sleep(500);
            }
            catch (ArgumentException) { } // ปิดไปแล้ว

            string sourceDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // The path is rebuilt relative to the helper's folder, e.g. sourceDir /new/ and
                // file /new/lib/a.dll give lib/a.dll, copied to appDir/lib/a.dll, overwriting any
                // existing file.
                string target = Path.Combine(appDir, file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            WriteState(statePath, "restarting", "อัปเดตเสร็จแล้ว กำลังเริ่มระบบใหม่...");
            string exeName = Path.GetFileName(typeof(BridgeUpdateTransaction).Assembly.Location);
            // --trial makes the restarted copy add updated= to its URL and delete the state file.
            Process.Start(Path.Combine(appDir, exeName), "--trial");
            return true;
        }

        public static void ConfigureTrial(string[] args)
        {
            IsTrial = args.Contains("--trial");
        }

        // รอให้ตัวช่วยอัปเดตที่ยังทำงานอยู่เป็นผู้เปิดโปรแกรมเอง
        public static bool ShouldDeferLaunch(string[] args)
        {
            try
            {
                var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StateFileName)));
                // A missing or unreadable file or a missing key throws and falls to the catch, so
                // the launch goes ahead.
                if ((string)state["status"] != "updating") return false;
                // GetProcessById throws ArgumentException when no process has that id, so a stale
                // pid also yields false.
                using (Process.GetProcessById(Convert.ToInt32(state["pid"]))) return true;
            }
            catch { return false; }
        }

        static void WriteState(string path, string status, string msg)
        {
            // The pid is the writing process's own id, which is what ShouldDeferLaunch checks for
            // liveness.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new { status, msg, pid = Process.GetCurrentProcess().Id }));
        }
    }
}
