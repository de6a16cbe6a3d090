/*
 * Only on a trial start, appends updated=<escaped product version> to the URL, joining with & if
 * it already has a query, else with ?.
 */
using System;
using System.Windows.Forms;

namespace TorleRel
{
    static class BridgeUpdateNotice
    {
        // การเริ่มครั้งแรกหลังอัปเดต บอกเว็บแอพด้วย updated=<เวอร์ชัน>
        public static string AddToUrl(string url, string hwid)
        {
            if (!BridgeUpdateTransaction.IsTrial) return url;
            string sep = url.Contains("?") ? "&" : "?";
            return url + sep + "updated=" + Uri.EscapeDataString(Application.ProductVersion);
        }
    }
}
