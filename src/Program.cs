/*
 * Starts the background bridge application. Main first passes the arguments to
 * BridgeUpdateTransaction for helper, trial and deferred-launch handling, and refuses to run from
 * a Temp folder that has no adb.exe. It then uses a named mutex so that only the first instance
 * runs BridgeAppContext. A later instance reads status and msg from bridge_state.json and either
 * shows a waiting notice or opens the web app itself. LaunchSmartAppStandalone builds the app URL
 * from several sources, adds /app and the hardware id, and opens it in Chrome or a fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorleRel
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string debugLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_debug.log");
            try
            {
                // These checks run before any logging or UI, so a true result ends the process
                // without writing to the debug log.
                if (BridgeUpdateTransaction.TryRunHelper(args)) return;
                // ConfigureTrial runs before the state-file deletion below, which reads IsTrial.
                BridgeUpdateTransaction.ConfigureTrial(args);
                if (BridgeUpdateTransaction.ShouldDeferLaunch(args)) return;
                File.AppendAllText(debugLogPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] Main starting...\r\n");
                // The handler overwrites bridge_crash.log with the latest exception and ignores
                // any failure to write it.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_crash.log"), e.ExceptionObject.ToString()); } catch { }
                };
                
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // --- ตรวจจับการรันจากภายใน ZIP และบังคับให้แตกไฟล์ก่อน ---
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                bool hasAdbExe = File.Exists(Path.Combine(baseDir, "adb.exe"));
                // Both conditions must hold, so a copy under AppData\Local\Temp that has adb.exe
                // beside it still runs.
                bool isInTemp = baseDir.IndexOf("AppData\\Local\\Temp", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!hasAdbExe && isInTemp)
                {
                    MessageBox.Show(
                        "ตรวจพบว่าคุณกำลังเปิดโปรแกรมจากภายในไฟล์ ZIP โดยตรง\n\n" +
                        "กรุณาคลิกขวาที่ไฟล์ 'TorleRel.zip' แล้วเลือก 'Extract All...' (แตกไฟล์ทั้งหมด)\n" +
                        "จากนั้นจึงเปิดโปรแกรมจากโฟลเดอร์ที่แตกไฟล์ออกมาครับ",
                        "TorvaNia Desktop Bridge — กรุณาแตกไฟล์ก่อนใช้งาน",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // --- เช็ค SINGLE INSTANCE: ป้องกันการรันซ้ำ (Task Collision)! ---
                bool isNewInstance;
                // The using block keeps the mutex alive for the whole Application.Run. The Global
                // prefix makes the name shared across sessions, and isNewInstance is true only for
                // the first holder.
                using (Mutex mutex = new Mutex(true, "Global\\TorleRel_SingleInstance_Mutex_SYNOLOR", out isNewInstance))
                {

                    if (!isNewInstance)
                    {
                        // ถ้าหมายเลข Mutex ถูกจองไว้โดยตัวอื่น ให้ Bypass ทิ้งทันที!
                        string statePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_state.json");
                        string status = "";
                        string msgState = "";
                        try {
                            if (File.Exists(statePath)) {
                                string jsonState = File.ReadAllText(statePath);
                                // Regex matching takes the first quoted status and msg values. A
                                // value with an escaped quote is cut at that quote, an empty value
                                // does not match, and a missing or unreadable file leaves both
                                // strings empty.
                                var mState = System.Text.RegularExpressions.Regex.Match(jsonState, "\"status\"\\s*:\\s*\"([^\"]+)\"");
                                var mMsg = System.Text.RegularExpressions.Regex.Match(jsonState, "\"msg\"\\s*:\\s*\"([^\"]+)\"");
                                if (mState.Success) status = mState.Groups[1].Value;
                                if (mMsg.Success) msgState = mMsg.Groups[1].Value;
                            }
                        } catch { }
                        
                        // Only updating or restarting show the waiting notice. Any other or empty
                        // status opens the web app from this second process.
                        if (status == "updating" || status == "restarting") {
                            string loadingMsg = string.IsNullOrEmpty(msgState) ? "ระบบกำลังอัปเดตและเตรียมความพร้อม กรุณารอสักครู่..." : msgState;
                            NoticeForm.ShowNotice("กำลังเตรียมความพร้อมของระบบ...", loadingMsg, 4000);
                        } else {
                            NoticeForm.ShowNotice("พร้อมใช้งาน", "ระบบกำลังทำงานอยู่ใน System Tray เรียบร้อยแล้ว\nกำลังเปิดหน้าเว็บแอพให้อัตโนมัติ...", 3000);
                            LaunchSmartAppStandalone(args);
                        }
                        return;
                    }
                    try
                    {
                        string statePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_state.json");
                        // The previous run's state file is removed unless trial mode is on, and
                        // deletion errors are ignored.
                        if (!BridgeUpdateTransaction.IsTrial && File.Exists(statePath))
                        {
                            File.Delete(statePath);
                        }
                    }
                    catch { }

                    // --- ล้างกระบวนการ ADB หรือหน้าจอค้างจากการรันครั้งก่อน ---
                    BridgeProcessCleanup.Start(AppDomain.CurrentDomain.BaseDirectory, AdbProvider.ResolveAdb());

                    // --- รันแอพแบบพื้นหลัง (Invisible Background Runner) ---
                    File.AppendAllText(debugLogPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] Launching BridgeAppContext...\r\n");
                    // Blocks until the context ends its message loop.
                    Application.Run(new BridgeAppContext(args));
                }
            }
            catch (Exception ex)
            {
                // This write is outside any try, so a failure here escapes Main.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_crash.log"), ex.ToString());
            }
        }

        /// <summary>
        /// เปิดเว็บแอพทันทีโดยไม่ตรวจเช็ค Single Instance
        /// </summary>
        public static void LaunchSmartAppStandalone(string[] args)
        {
            // Any exception, including file read errors, is swallowed, and nothing is opened.
            try
            {
                // Later sources override earlier ones: this default, then SERVER_URL.txt if it
                // starts with http, then appUrl or webUrl from .bridge_config.json with no http
                // check, then args[0] if it starts with http.
                string appUrl = "http://localhost:3000";
                string hwid = HardwareIdProvider.GetHardwareId();

                // 1. ตรวจจับ SERVER_URL.txt
                string serverUrlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SERVER_URL.txt");
                if (File.Exists(serverUrlPath))
                {
                    string content = File.ReadAllText(serverUrlPath).Trim();
                    if (content.StartsWith("http", StringComparison.OrdinalIgnoreCase)) appUrl = content;
                }

                // 2. ตรวจจับ .bridge_config.json
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bridge_config.json");
                if (File.Exists(configPath))
                {
                    string configJson = File.ReadAllText(configPath);
                    var mApp = System.Text.RegularExpressions.Regex.Match(configJson, "\"(?:appUrl|webUrl)\"\\s*:\\s*\"([^\"]+)\"");
                    if (mApp.Success) appUrl = mApp.Groups[1].Value.Trim();
                }

                // รองรับอาร์กิวเมนต์โดยตรง
                if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]) && args[0].StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    appUrl = args[0].Trim();
                }

                appUrl = appUrl.TrimEnd('/');
                if (!appUrl.EndsWith("/app", StringComparison.OrdinalIgnoreCase))
                {
                    appUrl = appUrl + "/app";
                }

                if (!string.IsNullOrEmpty(hwid))
                {
                    // The escaped hwid is joined with & if the URL already has a query, otherwise
                    // with ?.
                    string sep = appUrl.Contains("?") ? "&" : "?";
                    appUrl = appUrl + sep + "hwid=" + Uri.EscapeDataString(hwid);
                }
                appUrl = BridgeUpdateNotice.AddToUrl(appUrl, hwid);

                string chromePath = BridgeAppContext.FindGoogleChromeStatic();
                // Chrome is tried twice: first AppWindowController.Launch, then Process.Start with
                // the quoted URL. Either success returns, and if both throw, the else branch below
                // hands the URL to the shell's default handler.
                if (!string.IsNullOrEmpty(chromePath) && File.Exists(chromePath))
                {
                    try
                    {
                        AppWindowController.Launch(chromePath, appUrl, true, false);
                        return;
                    }
                    catch
                    {
                    }
                    try { Process.Start(chromePath, "\"" + appUrl + "\""); return; } catch { }
                }
                // Without a usable Chrome path, the URL goes to BrowserFallbackForm rather than
                // the shell.
                if (string.IsNullOrEmpty(chromePath) || !File.Exists(chromePath))
                {
                    BrowserFallbackForm.Open(appUrl);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(appUrl) { UseShellExecute = true });
                }
            }
            catch { }
        }
    }
}
