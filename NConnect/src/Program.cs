/*
 * Starts the Windows Forms client: sets text rendering, builds the main window, sends UI-thread
 * exceptions to its error display, then runs the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

public static class ClientProgram
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, so it comes before MainWindow is
        // constructed.
        Application.SetCompatibleTextRenderingDefault(false);
        var window = new MainWindow();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => window.ShowError(e.Exception);
        Application.Run(window);
    }
}
