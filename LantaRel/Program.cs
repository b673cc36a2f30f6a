using System;
using System.Windows.Forms;

namespace LantaRel
{
    static class Program
    {
        /// <summary>
        /// Shows the splash screen, which the main window updates while the controller loads and
        /// closes once it is shown, then runs the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SplashScreen.ShowScreen();
            Application.Run(new MainGUI());
        }
    }
}
