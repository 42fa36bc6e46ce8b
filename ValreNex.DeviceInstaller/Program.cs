/*
 * Entry point that enables visual styles and runs the Main install window on a single-threaded
 * apartment thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace ValreNex.DeviceInstaller
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }
    }
}
