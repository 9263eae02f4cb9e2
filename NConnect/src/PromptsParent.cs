/*
 * Builds the app's dialogs and its location panel on ItemPanel. Each one sets its title, colors,
 * size and position, fills Rows with ImageButton instances, and fills Buttons with InfoRow lines
 * where needed. Each dialog wires its buttons' Clicked events to actions. LocationPanel keeps a
 * geolocation, two reusable traffic rows and a refresh state made of a CancellationTokenSource and
 * its start time. BeginRefresh and mouse movement re-evaluate its single button, which shows
 * refreshing, then an abort option after two seconds, or plain refresh when idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public class LoginDialog : ItemPanel
{
    public LoginDialog() : base("PLEASE LOGIN")
    {
        Title = "PLEASE LOGIN";

        OverlayColor = Color.FromArgb(150, Color.White);

        BorderColor = Color.Gray;

        Location = new Point(255, 150);

        Size = new Size(350, 135);

        Rows = new ImageButton[]
        {
            new ImageButton {Text = "LOGIN"},
            new ImageButton {Text = "REGISTER", IsAlternate = true}
        };

        // Index 1 is the REGISTER entry, so this depends on the array order above. The LOGIN
        // button gets no handler here.
        Rows[1].Clicked += PromptRegisterPanel_Clicked;

        IsExpandable = false;
    }

    private void OpenRegistrationPage()
    {
        // If launching the page throws, the user gets the address in a warning so they can open it
        // by hand.
        try {
            Process.Start("explorer", "https://vendor.example/account/register");
        } catch (Exception) {
            MessageHelper.ShowWarning(string.Format("Can't open registration page. Please try to open it manually:\r\n{0}", "https://vendor.example/account/register"));
        }
    }

    private void PromptRegisterPanel_Clicked(ImageButton button) => OpenRegistrationPage();
}

public class MessageDialog : ItemPanel
{
    public MessageDialog(string title, string message, string button1 = null, string button2 = null, Action button1Action = null, Action button2Action = null) : base("DIALOG")
    {
        // Buttons gets a two-slot array with no rows filled in.
        Buttons = new InfoRow[2];

        Subtitle = message;
        Title = title;
        OverlayColor = Color.White;
        Location = new Point(200, 100);
        Size = new Size(550, 90);

        button1 = button1 ?? Localizer.Translate("OK", 1, new object[0]);

        InitButtons(button1, button2, button1Action, button2Action);
    }

    private void InitButtons(string button1, string button2, Action button1Action, Action button2Action)
    {
        var but1 = new ImageButton {Text = button1};
        // Collapse runs before the caller's action, so the action sees the dialog already
        // collapsed.
        but1.Clicked += (ImageButton button) => {
            Collapse();

            button1Action?.Invoke();
        };

        // A second button is added only when it has a label; without one, button2Action is
        // ignored.
        if (button2 != null) {
            var but2 = new ImageButton {Text = button2, IsAlternate = true};
            but2.Clicked += (ImageButton button) => {
                Collapse();
                button2Action?.Invoke();
            };
            Rows = new ImageButton[]
                {but1, but2};
        } else
            Rows = new ImageButton[]
                {but1};
    }
}

public class VpnProtocolDialog : ItemPanel
{
    private readonly string[] VPNProtocols;

    public VpnProtocolDialog(string[] VPNProtocols) : base("VPN PROTOCOL")
    {
        this.VPNProtocols = VPNProtocols;

        Title = "VPN PROTOCOL";
        Subtitle = "Please select the VPN protocol type";
        // The recommendation goes to the first supported protocol in the order SSTP, OpenVPN,
        // L2TP. PPTP can be offered but is never recommended.
        if (IsSupported("SSTP"))
            Subtitle += "\r\n(SSTP is recommended)";
        else if (IsSupported("OpenVPN"))
            Subtitle += "\r\n(OpenVPN is recommended)";
        else if (IsSupported("L2TP"))
            Subtitle += "\r\n(L2TP is recommended)";
        // Each of the four fixed 70-pixel buttons is marked selected when its protocol appears in
        // the given list.
        Rows = new ImageButton[]
            {
                new ImageButton(customWidth :70) { Text = "SSTP"    , IsSelected = IsSupported("SSTP") },
                new ImageButton(customWidth :70) { Text = "OpenVPN" , IsSelected = IsSupported("OpenVPN") },
                new ImageButton(customWidth :70) { Text = "L2TP"    , IsSelected = IsSupported("L2TP") },
                new ImageButton(customWidth :70) { Text = "PPTP"    , IsSelected = IsSupported("PPTP") }
            };
        OverlayColor = Color.White;
        Size = new Size(400, 85);
    }

    private bool IsSupported(string protocol)
    {
        foreach (var item in VPNProtocols) {
            // The comparison ignores case, so "sstp" in the list matches "SSTP".
            if (item.ToUpper() == protocol.ToUpper())
                return true;
        }
        return false;
    }
}

public class LocationPanel : ItemPanel
{
    private GeoLocation location;

    private CancellationTokenSource refreshTokenSource;

    private DateTime? RefreshStart { get; set; }

    public LocationPanel() : base("YOUR LOCATION")
    {
        // The two traffic rows are created once and reused by every ShowLocation call, so
        // UpdateTraffic changes rows that are already on display.
        _trafficElem = new InfoRow("Traffic\t", default(Color), StringAlignment.Near) { Alignment = StringAlignment.Center };
        _totalTrafficElem = new InfoRow("Total\t", default(Color), StringAlignment.Near) { Alignment = StringAlignment.Center };

        Size = new Size(AppConstants.ExpandedLensSize, 160);

        Title = Localizer.Translate("YOUR LOCATION", 370, new object[0]);

        Rows = new ImageButton[]
        {
            new ImageButton() { Text = Localizer.Translate("REFRESH", 20, new object[0]), IsAlternate = true }
        };

        MouseMove += LocationPanel_MouseMove;
    }

    private void LocationPanel_MouseMove(object sender, MouseEventArgs e) => UpdateButtonRefreshTextAndClick();

    public override bool IsOpen
    {
        get
        {
            // The panel reports itself closed until a location has been shown, whatever the base
            // state says.
            return base.IsOpen && location != null;
        }
        set
        {
            base.IsOpen = value;
        }
    }
    private readonly InfoRow _trafficElem;
    private readonly InfoRow _totalTrafficElem;

    public bool IsRefreshing => refreshTokenSource != null;

    public void CancelRefresh()
    {
        if (refreshTokenSource == null) return;

        // Only the token source is cleared and RefreshStart stays set, but
        // UpdateButtonRefreshTextAndClick treats a missing source as idle.
        refreshTokenSource.Cancel();
        refreshTokenSource = null;
    }

    public void ShowLocation(GeoLocation location)
    {
        this.location = location;

        var labels = new List<InfoRow>();

        // A null location leaves only the two traffic rows and the blank spacer between them.
        if (this.location != null) {
            labels.Add(new InfoRow($"{Localizer.Translate("Country", 371, new object[0])}\t{location.CountryName}", alignment: StringAlignment.Center) { IsEmphasized = true });
            if (location.City != null) {
                labels.Add(new InfoRow($"{Localizer.Translate("City", 372, new object[0])}\t{location.City}", alignment: StringAlignment.Center) { IsEmphasized = true });
            }
            labels.Add(new InfoRow($"{Localizer.Translate("Latitude", 51, new object[0])}\t{location.Latitude:0.000}", alignment: StringAlignment.Center));
            labels.Add(new InfoRow($"{Localizer.Translate("Longitude", 52, new object[0])}\t{location.Longitude:0.000}", alignment: StringAlignment.Center));
            labels.Add(new InfoRow($"{Localizer.Translate("IP", 50, new object[0])}\t{location.Ip}", alignment: StringAlignment.Center) { IsEmphasized = true });
            labels.Add(new InfoRow(""));
        }

        labels.Add(_trafficElem);

        labels.Add(new InfoRow(""));

        labels.Add(_totalTrafficElem);

        Buttons = labels.ToArray();

        Invalidate(new Rectangle());
    }

    public void UpdateTraffic(ulong Download, ulong Upload, ulong totalDownload, ulong totalUpload)
    {
        var totalTraffic = Download + Upload;

        // Blue marks traffic that is flowing right now; a zero sum of download and upload falls
        // back to the secondary color. The total row keeps its own color.
        var TrafficColor = totalTraffic > 0 ? Color.DodgerBlue : AppConstants.SecondaryColor;

        // Text after the tab becomes the row's value, which here is the formatted download and
        // upload rates per second.
        _trafficElem.Label = Localizer.Translate("Traffic", 53, new object[0]) + "\t▼ " + ByteSizeFormatter.Format(Download, false) + "/s  ▲ " + ByteSizeFormatter.Format(Upload, false) + "/s";
        _trafficElem.ValueColor = TrafficColor;
        _totalTrafficElem.Label = Localizer.Translate("Total traffic", 54, new object[0]) + "\t▼ " + ByteSizeFormatter.Format(totalDownload, false) + "  ▲ " + ByteSizeFormatter.Format(totalUpload, false);
    }

    public void BeginRefresh(CancellationTokenSource TokenSource)
    {
        // A non-null source starts a refresh and stamps its start time; null ends the refresh and
        // clears the stamp.
        if (TokenSource != null) {
            RefreshStart = DateTime.Now;
        } else {
            RefreshStart = null;
        }
        refreshTokenSource = TokenSource;

        UpdateButtonRefreshTextAndClick();
    }

    /// <summary>
    /// Sets the button state from the refresh age. During the first 2 seconds it is disabled and
    /// reads REFRESHING. After that it is highlighted, so it shows red at rest and becomes an abort
    /// option when hovered. With no refresh running it is a normal REFRESH button.
    /// </summary>
    private void UpdateButtonRefreshTextAndClick()
    {
        // Both values are read once into locals, so the checks below see one consistent pair.
        var refreshStart = this.RefreshStart;
        var refreshTokenSource = this.refreshTokenSource;

        if (refreshTokenSource != null && refreshStart.HasValue) {
            // The check runs only on BeginRefresh and on mouse moves, so the switch at 2 seconds
            // appears with the next move over the panel. For example, a move at 1.5 s keeps the
            // button disabled, and one at 3 s highlights it.
            var isLongRunning = (DateTime.Now - refreshStart.Value).TotalSeconds > 2;

            if (isLongRunning) {
                // Text is not reset here, so the stored REFRESHING stays, while ImageButton.Text
                // shows the abort label on hover.
                FirstRow.IsAlternate = false;
                FirstRow.IsDisabled = false;
                FirstRow.IsHighlighted = true;
            } else {
                FirstRow.Text = Localizer.Translate("REFRESHING", 515, new object[0]);
                FirstRow.IsAlternate = true;
                FirstRow.IsDisabled = true;
                FirstRow.IsHighlighted = false;
            }
        } else {
            FirstRow.Text = Localizer.Translate("REFRESH", 21, new object[0]);
            FirstRow.IsAlternate = true;
            FirstRow.IsDisabled = false;
            FirstRow.IsHighlighted = false;
        }
    }
}
