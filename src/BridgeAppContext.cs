/*
 * Keeps the bridge running as a tray icon whose menu item and double-click reopen the web app
 * through Program.LaunchSmartAppStandalone, and whose exit item ends the message loop. The
 * constructor also opens the web app once at start and removes the update state file on a trial
 * start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorleRel
{
    class BridgeAppContext : ApplicationContext
    {
        readonly NotifyIcon trayIcon;

        public BridgeAppContext(string[] args)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("เปิดเว็บแอพ", null, (s, e) => Program.LaunchSmartAppStandalone(args));
            // Hiding the icon before ExitThread keeps it from lingering in the tray after exit.
            menu.Items.Add("ออกจากโปรแกรม", null, (s, e) => { trayIcon.Visible = false; ExitThread(); });
            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TorvaNia Desktop Bridge", ContextMenuStrip = menu, Visible = true };
            trayIcon.DoubleClick += (s, e) => Program.LaunchSmartAppStandalone(args);

            Program.LaunchSmartAppStandalone(args);
            // จบการเริ่มครั้งแรกหลังอัปเดต: สำเนาที่สองเปิดเว็บแอพได้อีกครั้ง
            if (BridgeUpdateTransaction.IsTrial)
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_state.json"));
        }

        public static string FindGoogleChromeStatic()
        {
            // Checks Program Files, then Program Files (x86), then the per-user local data folder,
            // and returns the first chrome.exe found, or null if none exists.
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData })
            {
                string path = Path.Combine(Environment.GetFolderPath(folder), "Google", "Chrome", "Application", "chrome.exe");
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
