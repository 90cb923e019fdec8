/*
 * Loads the configuration once and runs the launcher window with it on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace melritec
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var cfg = Config.Load();
            Application.Run(new MainForm(cfg));
        }
    }
}
