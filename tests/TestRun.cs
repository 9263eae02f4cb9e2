using System;
using System.IO;

/// <summary>Runs a program's Main in this process and returns what it printed.</summary>
public static class TestRun
{
    private static readonly object ConsoleLock = new object();

    public static string CaptureConsole(Action run)
    {
        lock (ConsoleLock)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }
    }
}
