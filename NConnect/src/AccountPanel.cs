/*
 * Shows an account card with five info rows (user name, license state, trial days or update date,
 * IP, location) and one ACTIVATE image button. The constructor builds placeholder rows and then
 * calls RefreshLicense, which rewrites the name, license and date rows and the button text from
 * LicenseService. The firstUpdate flag keeps that first call from touching rows, so only later
 * calls run TouchRow. Outside code fills the IP and location rows through write-only properties,
 * and a press in row 1 or 2 raises ActivateClicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class AccountPanel : ItemPanel
{
    /// <summary>
    /// Raised from HandleMouseDown when a press lands in info row 1 or 2; with no handlers attached
    /// nothing is raised.
    /// </summary>
    public event Action ActivateClicked;

    public AccountPanel() : base("ACCOUNT")
    {
        BorderColor = AppConstants.InactiveColor;
        Title = Localizer.Translate("ACCOUNT", 316, new object[0]);
        // Row order is fixed: indices 0 to 4 are name, license, days or update date, IP and
        // location, and every setter below writes by these indices.
        Buttons = new InfoRow[]
        {
            new InfoRow($"{Localizer.Translate("Name", 317, new object[0])}\t{Localizer.Translate("ANONYMOUS", 318, new object[0])}", default(Color), StringAlignment.Near),
            new InfoRow($"{Localizer.Translate("License", 319, new object[0])}\t{Localizer.Translate("Trial", 320, new object[0])}", default(Color), StringAlignment.Near)
            { IsEmphasized = true },
            new InfoRow(Localizer.Translate(String.Format("{0} days left", 14), 321, new object[0]), default(Color), StringAlignment.Near)
            { IsEmphasized = true },
            new InfoRow("IP\t...", default(Color), StringAlignment.Near),
            new InfoRow("Location\t...", default(Color), StringAlignment.Near)
        };
        // Row 2 gets its green value colour once here; RefreshLicense changes its label but never
        // this colour.
        Buttons[2].ValueColor = Color.Green;
        Rows = new ImageButton[]
        {
            new ImageButton(default(int?))
            {
                Text = Localizer.Translate("ACTIVATE", 16, new object[0]),
            }
        };
        Size = new Size(AppConstants.LensSize, 105);
        // A null name shows ANONYMOUS until an activated license supplies a user name.
        Username = null;

        RefreshLicense();
    }

    public void RefreshLicense()
    {
        if (LicenseService.CheckIfActivated())
        {
            DateTime expire_date = LicenseService.GetExpireDate();
            Username = LicenseService.GetUsername();
            Buttons[1].Label = $"{Localizer.Translate("License", 319, new object[0])}\t{Localizer.Translate("activated", 322, new object[0])}";
            // The date is formatted by hand with two-digit month and day, so month 3 and day 7
            // print as 03 and 07.
            Buttons[2].Label = $"{Localizer.Translate("Updates until", 323, new object[0])}\t{expire_date.Year}-{expire_date.Month:00}-{expire_date.Day:00}";
            // An update date still in the future offers INFO; once it has passed, the button reads
            // RENEW.
            FirstRow.Text = expire_date > DateTime.Now ? Localizer.Translate("INFO", 17, new object[0]) : Localizer.Translate("RENEW", 18, new object[0]);
        }
        else
        {
            int days_left = LicenseService.GetTrialDaysLeft();

            // Zero or negative days counts as expired; 3 days gives the translated "{0} days left"
            // format filled with 3.
            if (days_left > 0)
            {
                Buttons[1].Label = $"{Localizer.Translate("License", 319, new object[0])}\t{Localizer.Translate("trial", 324, new object[0])}";
                Buttons[2].Label = $"\t{String.Format(Localizer.Translate("{0} days left", 321, new object[0]), days_left)}";
                FirstRow.Text = Localizer.Translate("ACTIVATE", 16, new object[0]);
            }
            else
            {
                Buttons[1].Label = $"{Localizer.Translate("License", 319, new object[0])}\t{Localizer.Translate("trial", 324, new object[0])}";
                Buttons[2].Label = $"\t{Localizer.Translate("expired", 325, new object[0])}";
                FirstRow.Text = Localizer.Translate("ACTIVATE", 16, new object[0]);
            }
        }

        // Skipped on the first run, which comes from the constructor; from the second call on,
        // rows 1 and 2 are touched after relabelling.
        if (!firstUpdate)
        {
            TouchRow(1);
            TouchRow(2);
        }

        firstUpdate = false;
    }

    private string Username
    {
        set
        {
            // Blank names fall back to ANONYMOUS; the composed text is kept in L_name and copied
            // to row 0.
            if (Filters.IsBlank(value))
            {
                L_name = $"{Localizer.Translate("Name", 317, new object[0])}\t{Localizer.Translate("ANONYMOUS", 318, new object[0])}";
            }
            else L_name = $"{Localizer.Translate("Name", 317, new object[0])}\t{value}";

            Buttons[0].Label = L_name;
        }
    }

    public string IpAddress
    {
        set
        {
            // Null shows an ellipsis placeholder; any other string is shown as given.
            if (value == null)
            {
                Buttons[3].Label = $"{Localizer.Translate("IP", 50, new object[0])}\t...";
            }
            else Buttons[3].Label = $"{Localizer.Translate("IP", 50, new object[0])}\t{value}";
        }
    }

    public GeoLocation UserLocation
    {
        set
        {
            if (value == null)
            {
                Buttons[4].Label = $"{Localizer.Translate("Location", 326, new object[0])}\t...";
            }
            else
            {
                // The city is appended after a comma only when not blank: country code DE with
                // city Berlin gives "DE, Berlin", without a city just "DE".
                var sep = Filters.IsBlank(value.City) ? "" : $", {value.City}";

                Buttons[4].Label = $"{Localizer.Translate("Location", 326, new object[0])}\t{value.CountryCode}{sep}";
            }
        }
    }

    bool firstUpdate = true;

    string L_name;
    public override void HandleMouseDown(MouseEventArgs mouseEventArgs)
    {
        // Only presses in rows 1 and 2 raise ActivateClicked; the base handler runs afterwards for
        // every press.
        if ((IsPointInRow(mouseEventArgs.Location, 1) ||
            IsPointInRow(mouseEventArgs.Location, 2)) &&
            ActivateClicked != null)
        {
            ActivateClicked();
        }
        base.HandleMouseDown(mouseEventArgs);
    }
}
