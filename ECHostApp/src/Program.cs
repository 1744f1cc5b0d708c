using System;
using System.Windows.Forms;

namespace ECHostApp
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before the first window is created, so they stay ahead of Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Command line arguments go straight to the main form; the process ends when it
            // closes.
            Application.Run(new MainForm(args));
        }
    }
}
