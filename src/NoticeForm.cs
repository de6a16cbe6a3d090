/*
 * Shows a small topmost tool window near the bottom-right of the primary screen's working area and
 * closes it after durationMs; ShowNotice blocks until then.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorleRel
{
    class NoticeForm : Form
    {
        // แจ้งเตือนมุมขวาล่างเหนือถาดระบบ ปิดเองเมื่อครบเวลา
        public static void ShowNotice(string title, string message, int durationMs)
        {
            using (var form = new NoticeForm(title, message))
            using (var timer = new Timer { Interval = durationMs })
            {
                timer.Tick += (s, e) => form.Close();
                // Starting the timer on Shown makes the duration count from when the notice
                // appears.
                form.Shown += (s, e) => timer.Start();
                form.ShowDialog();
            }
        }

        NoticeForm(string title, string message)
        {
            Text = title;
            TopMost = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(360, 90);
            StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Width and Height are the outer size once ClientSize is set, so the form sits 10
            // pixels inside the working area's right and bottom edges.
            Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(10) });
        }
    }
}
