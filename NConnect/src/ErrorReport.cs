/*
 * Builds a plain-text error report and shows it in a window that can hand it to the default mail
 * program. CreateReport assembles the text. The form keeps that text, escapes it into a mailto
 * link, and closes only once the mail program has started.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public static class ErrorReporter
{
    /// <summary>
    /// A report of the message and the exception, with the program's version and the system.
    /// </summary>
    public static ErrorReport CreateReport(string message, Exception exception)
    {
        // The lines are: the message, the program name with the assembly version, the OS and
        // process bitness, the local time in sortable form, a blank line, and the exception's full
        // text (empty when the exception is null).
        var text = string.Join(Environment.NewLine,
            "Message: " + message,
            "Program: " + AppConstants.FullAppName + " " + typeof(ErrorReporter).Assembly.GetName().Version,
            "System: " + Environment.OSVersion + ", " + (Environment.Is64BitProcess ? "64" : "32") + "-bit",
            "Time: " + DateTime.Now.ToString("s"),
            "",
            exception?.ToString() ?? "");
        return new ErrorReport(text);
    }
}

/// <summary>
/// Shows an error report and sends it by mail to the support address.
/// </summary>
public class ErrorReport : Form
{
    public ErrorReport(string reportText)
    {
        ReportText = reportText;
        Text = "Error report";
        ClientSize = new Size(520, 320);
        StartPosition = FormStartPosition.CenterParent;
        var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = reportText, Location = new Point(8, 8), Size = new Size(504, 268) };
        var send = new Button { Text = "Send", Location = new Point(356, 286) };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(437, 286) };
        send.Click += (s, e) => Send();
        Controls.AddRange(new Control[] { box, send, close });
        CancelButton = close;
    }

    public string ReportText { get; private set; }

    /// <summary>
    /// Subject and body go through EscapeDataString, so line breaks and symbols in the report
    /// survive inside the link.
    /// </summary>
    public string MailUri => "mailto:" + AppConstants.SupportEmail + "?subject=" + Uri.EscapeDataString("Error report") +
        "&body=" + Uri.EscapeDataString(ReportText);

    private void Send()
    {
        try
        {
            // Starting a mailto link opens whatever handles that scheme. If nothing does, it
            // throws, and the window stays open with a message naming the support address.
            Process.Start(MailUri);
            Close();
        }
        catch (Exception ex)
        {
            CatchMe.WTF(ex, "Cannot open the mail program. Please send the report to " + AppConstants.SupportEmail + ".");
        }
    }
}
