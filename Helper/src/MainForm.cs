/*
 * A small progress window for setup: a status line, a progress bar and a Cancel button. Cancelling
 * by the button or by closing the window goes through one guarded path. That path raises UserExit
 * exactly once and disables the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The setup window show_progress opens: the current step, the share of steps started, and a
/// Cancel button (or closing the window) that raises UserExit.
/// </summary>
internal class MainForm : Form
{
    private readonly Label status = new Label { Location = new Point(12, 12), Size = new Size(360, 20), Text = "Wait..." };
    private readonly ProgressBar progress = new ProgressBar { Location = new Point(12, 38), Size = new Size(360, 23) };
    private readonly Button cancel = new Button { Location = new Point(297, 72), Size = new Size(75, 23), Text = "Cancel" };
    /// <summary>
    /// Set on the first cancel, so UserExit does not fire a second time when Cancel is clicked and
    /// the window is then closed.
    /// </summary>
    private bool exited;

    public MainForm()
    {
        Text = "Setup";
        ClientSize = new Size(384, 106);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.AddRange(new Control[] { status, progress, cancel });
        cancel.Click += (s, e) => Exit();
        FormClosing += (s, e) => Exit();
    }

    public event EventHandler UserExit;

    public string StatusText
    {
        get { return status.Text; }
        set { status.Text = value; }
    }

    public int Progress
    {
        get { return progress.Value; }
        // Clamped to the bar's range. With the default 0 to 100, a value of 150 shows as 100 and
        // -5 shows as 0.
        set { progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, value)); }
    }

    private void Exit()
    {
        if (!exited)
        {
            exited = true;
            StatusText = "Cancelling...";
            cancel.Enabled = false;
            UserExit?.Invoke(this, EventArgs.Empty);
        }
    }
}
