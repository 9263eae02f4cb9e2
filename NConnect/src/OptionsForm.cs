using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The About box: product name and version.
/// </summary>
public class OptionsForm : Form
{
    public OptionsForm()
    {
        Text = "About";
        ClientSize = new Size(300, 110);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        var name = new Label { Text = AppConstants.FullAppName, Font = AppConstants.TitleFont, Location = new Point(12, 12), AutoSize = true };
        var version = new Label { Text = "Version " + typeof(OptionsForm).Assembly.GetName().Version, Location = new Point(12, 42), AutoSize = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 76) };
        Controls.AddRange(new Control[] { name, version, ok });
        AcceptButton = ok;
    }
}
