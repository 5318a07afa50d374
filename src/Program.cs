/*
 * Starts the Windows Forms UI, showing RecoveryForm when the first argument is exactly
 * RecoveryMode and Form1 otherwise; further arguments are ignored.
 */
using System;
using System.Windows.Forms;

namespace BrateVan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool RecoveryMode = false;

            // The comparison is case-sensitive, so recoverymode opens Form1.
            if (args.Length > 0)
            {
                if (args[0] == "RecoveryMode")
                {
                    RecoveryMode = true;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (RecoveryMode)
                Application.Run(new RecoveryForm());
            else
                Application.Run(new Form1());
        }
    }
}
