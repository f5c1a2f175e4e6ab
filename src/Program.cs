/*
 * Entry point: sets up WinForms visual styles and text rendering, then runs MainForm until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace client_tordenex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
