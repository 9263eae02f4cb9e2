/*
 * Runs UpdaterForm with the command-line arguments on an STA thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace Updater
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new UpdaterForm(args));
        }
    }
}
