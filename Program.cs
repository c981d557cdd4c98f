/*
 * Entry point: runs the launcher window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace RalvaTor
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new LoaderForm());
        }
    }
}
