/*
 * Starts the Windows Forms message loop with the launcher form as its main window.
 */
using System;
using System.Windows.Forms;

namespace DrataRen.WindowsPatcher.Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new AoHLauncher());
        }
    }
}
