/*
 * Shows a modal dialog when Chrome is missing: one button hands the URL to the system's default
 * handler and closes, another just closes, and a read-only text box shows the URL for copying.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TorleRel
{
    class BrowserFallbackForm : Form
    {
        // เครื่องที่ไม่มี Chrome: เปิดด้วยเบราว์เซอร์เริ่มต้น หรือคัดลอกลิงก์
        public static void Open(string url)
        {
            // ShowDialog blocks the caller until the dialog closes, and the using block then
            // disposes the form.
            using (var form = new BrowserFallbackForm(url)) form.ShowDialog();
        }

        /// <summary>
        /// Private, so the dialog is only created through Open.
        /// </summary>
        BrowserFallbackForm(string url)
        {
            Text = "TorvaNia Desktop Bridge — ไม่พบ Google Chrome";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 150);
            var open = new Button { Text = "เปิดด้วยเบราว์เซอร์เริ่มต้น", Bounds = new Rectangle(190, 110, 190, 28) };
            open.Click += (s, e) => { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); Close(); };
            var close = new Button { Text = "ปิด", Bounds = new Rectangle(390, 110, 80, 28) };
            close.Click += (s, e) => Close();
            Controls.Add(new Label { Text = "ไม่พบ Google Chrome ในเครื่องนี้\nเปิดเว็บแอพด้วยเบราว์เซอร์เริ่มต้นแทนได้ หรือคัดลอกลิงก์ด้านล่าง", Bounds = new Rectangle(10, 10, 460, 50) });
            Controls.Add(new TextBox { Text = url, ReadOnly = true, Bounds = new Rectangle(10, 70, 460, 24) });
            Controls.Add(open);
            Controls.Add(close);
        }
    }
}
