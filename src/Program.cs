/*
 * Entry point: enables visual styles and runs the launcher form with the command-line arguments
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace AlroTo
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(args));
        }
    }
}
