/*
 * Starts Chrome on a URL, either as an --app window or as a plain quoted URL argument, and adds
 * --kiosk when asked.
 */
using System.Diagnostics;

namespace TorleRel
{
    static class AppWindowController
    {
        // เปิด Chrome แบบหน้าต่างแอพ (--app) หรือแท็บปกติ
        public static void Launch(string chromePath, string url, bool appMode, bool kiosk)
        {
            string arguments = appMode ? "--app=\"" + url + "\"" : "\"" + url + "\"";
            if (kiosk) arguments += " --kiosk";
            Process.Start(chromePath, arguments);
        }
    }
}
