/*
 * Keeps a single start-up window in a static field. ShowScreen creates and shows the window on the
 * calling thread, which then owns it. When UpdateStatus or CloseScreen is called from another
 * thread, it posts itself to the owner with BeginInvoke and returns without waiting. CloseScreen
 * clears the field before closing, so a later ShowScreen can create a fresh window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LantaRel
{
    /// <summary>
    /// The start-up window. It lives on the UI thread; the static members may be called from any
    /// thread and do nothing once the screen is closed.
    /// </summary>
    public class SplashScreen : Form
    {
        static SplashScreen _screen;
        readonly Label _statusLabel;

        SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 120);
            Text = Application.ProductName;
            Controls.Add(new Label { Text = Application.ProductName, Font = new Font(Font.FontFamily, 16f, FontStyle.Bold), Dock = DockStyle.Top, Height = 70, TextAlign = ContentAlignment.MiddleCenter });
            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(_statusLabel);
        }

        public static void ShowScreen()
        {
            if (_screen != null) return;
            _screen = new SplashScreen();
            _screen.Show();
            // Pumps pending messages so the window paints before the caller continues with
            // start-up work.
            Application.DoEvents();
        }

        public static void UpdateStatus(string status)
        {
            // Read into a local once, so a CloseScreen on another thread cannot null the field
            // between the check and its use.
            var screen = _screen;
            if (screen == null || screen.IsDisposed) return;
            if (screen.InvokeRequired)
            {
                screen.BeginInvoke(new Action<string>(UpdateStatus), status);
                return;
            }
            screen._statusLabel.Text = status;
            Application.DoEvents();
        }

        public static void CloseScreen()
        {
            var screen = _screen;
            if (screen == null || screen.IsDisposed) return;
            if (screen.InvokeRequired)
            {
                screen.BeginInvoke(new MethodInvoker(CloseScreen));
                return;
            }
            _screen = null;
            screen.Close();
            screen.Dispose();
        }
    }
}
