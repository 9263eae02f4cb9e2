/*
 * Shows a modal dialog with two masked boxes. It returns the first box's text when OK closes it,
 * or null otherwise. One handler on both boxes keeps the OK button and the mismatch hint in step
 * with what is typed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks for the program's password, typed twice; OK is enabled once both match.
/// </summary>
internal class PasswordPrompt
{
    /// <returns>The password, or null when cancelled.</returns>
    public string Show()
    {
        using (var form = new Form { Text = "Set password", ClientSize = new Size(300, 130), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false })
        {
            var first = new TextBox { Name = "password", Location = new Point(110, 12), Size = new Size(178, 20), UseSystemPasswordChar = true };
            var second = new TextBox { Name = "confirm", Location = new Point(110, 40), Size = new Size(178, 20), UseSystemPasswordChar = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 95), Enabled = false };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 95) };
            var hint = new Label { Location = new Point(12, 68), Size = new Size(276, 20) };
            // Runs on every keystroke in either box. OK needs a non-empty password equal to its
            // confirmation. The hint stays blank while the confirmation is empty, so it only
            // complains once the user starts confirming.
            EventHandler check = (s, e) =>
            {
                ok.Enabled = first.Text.Length > 0 && first.Text == second.Text;
                hint.Text = ok.Enabled || second.Text.Length == 0 ? "" : "The passwords do not match.";
            };
            first.TextChanged += check;
            second.TextChanged += check;
            form.Controls.AddRange(new Control[] { new Label { Text = "Password:", Location = new Point(12, 15) }, first,
                new Label { Text = "Confirm:", Location = new Point(12, 43) }, second, hint, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            // The text is read before the using block disposes the form. Any result other than OK,
            // including closing the window, gives null.
            return form.ShowDialog() == DialogResult.OK ? first.Text : null;
        }
    }
}
