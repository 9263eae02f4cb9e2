using System;

public static class CatchMe
{
    /// <summary>
    /// Shows the message and writes the exception to the log (the console).
    /// </summary>
    public static void WTF(Exception exception, string message)
    {
        Console.WriteLine(exception);
        MessageHelper.ShowError(message);
    }
}
