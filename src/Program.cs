using System;
using System.Windows.Forms;

namespace Autoupdate
{
    internal static class Program
    {
        /// <summary>
        /// Static so other code can reach the running form without passing it around.
        /// </summary>
        internal static MainForm CurrentForm;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, so it precedes the MainForm constructor.
            Application.SetCompatibleTextRenderingDefault(false);

            //Run complete form
            CurrentForm = new MainForm();
            Application.Run(CurrentForm);
        }
    }
}
