/*
 * Runs the main window's message loop until the window closes.
 */
using System;
using System.Windows.Forms;
namespace GPS
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FrmMain());
        }
    }
}
