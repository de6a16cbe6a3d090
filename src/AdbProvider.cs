using System;
using System.IO;

namespace TorleRel
{
    static class AdbProvider
    {
        // adb.exe ที่มากับไฟล์ ZIP ก่อน ไม่มีก็ใช้ adb บน PATH
        public static string ResolveAdb()
        {
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
            return File.Exists(bundled) ? bundled : "adb";
        }
    }
}
