/*
 * Builds the tray icon's context menu of preferences. Each check mark is set once, from values
 * read from SettingsStore while the menu is being built. Each click handler writes back to
 * SettingsStore, toggles the registry autorun entry, or calls one of the supplied callbacks. The
 * callbacks let the menu reset the layout, show an in-window message panel or show a balloon
 * without holding a reference to the form. OpenVPN port choices also change the preferred
 * protocol, through SetOpenVpnOptions.
 */
using System;
using System.Windows.Forms;

public static class MenuCreator
{
    public static ContextMenuStrip CreateTrayMenu(Action resetLayout, Action<ItemPanel> showMessage, Action<String> showBalloon)
    {

        var ret = new ContextMenuStrip();

        var preferredVPNItem = new ToolStripMenuItem("Preferred VPN Protocol");

        // PreferredVPN falls back to "OpenVPN" when unset, so OpenVPN shows as checked until
        // another choice is stored. An empty stored value corresponds to the "Ask me each time"
        // item.
        var protoAsk = new ToolStripMenuItem("Ask me each time") { Checked = SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) == "" };
        protoAsk.Click += (a, b) => SettingsStore.SetAbsValue<string>("PreferredVPN", "");
        var protoSSTP = new ToolStripMenuItem("SSTP") { Checked = SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) == "SSTP" };
        protoSSTP.Click += (a, b) => SettingsStore.SetAbsValue<string>("PreferredVPN", "SSTP");
        var protoOpenVPN = new ToolStripMenuItem("OpenVPN") { Checked = SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) == "OpenVPN" };
        protoOpenVPN.Click += (a, b) => SettingsStore.SetAbsValue<string>("PreferredVPN", "OpenVPN");
        var protoL2TP = new ToolStripMenuItem("L2TP") { Checked = SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) == "L2TP" };
        protoL2TP.Click += (a, b) => SettingsStore.SetAbsValue<string>("PreferredVPN", "L2TP");
        var protoPPTP = new ToolStripMenuItem("PPTP") { Checked = SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) == "PPTP" };
        protoPPTP.Click += (a, b) => SettingsStore.SetAbsValue<string>("PreferredVPN", "PPTP");
        preferredVPNItem.DropDownItems.Add(protoAsk);
        preferredVPNItem.DropDownItems.Add("-");
        preferredVPNItem.DropDownItems.AddRange(new ToolStripItem[] { protoSSTP, protoOpenVPN, protoL2TP, protoPPTP });
        ret.Items.Add(preferredVPNItem);

        var preferredOvpnItem = new ToolStripMenuItem("Preferred OpenVPN Port");

        // A null protocol flag together with a negative port means no explicit OpenVPN choice,
        // which is the state the Default item represents.
        var curopt = SettingsStore.GetAbsValue<bool?>("PreferredOpenVPN_TCP", DefaultValues.PreferredOpenVpnTcp, true);
        var port = SettingsStore.GetAbsValue<int>("OpenVPNPort", -1, true);

        // "curopt != true" matches both false and null. For example, with the protocol flag null
        // and port 53, UDP 53 is checked and Default is not, because Default needs both values
        // unset.
        var opDefault = new ToolStripMenuItem("Default") { Checked = curopt == null && port < 0 };
        var opUDP443 = new ToolStripMenuItem("UDP 443 (fastest)") { Checked = curopt != true && port == 443 };
        var opUDP53 = new ToolStripMenuItem("UDP 53  (faster)") { Checked = curopt != true && port == 53 };
        var opTCP443 = new ToolStripMenuItem("TCP 443 (just works)") { Checked = curopt == true && port == 443 };
        var opTCP53 = new ToolStripMenuItem("TCP 53  (might work)") { Checked = curopt == true && port == 53 };

        // Default passes null for both values; SetOpenVpnOptions stores the null port as -1 so the
        // "port < 0" test above sees it as unset.
        opDefault.Click += (a, b) => SetOpenVpnOptions(null, null, showBalloon);
        opUDP443.Click += (a, b) => SetOpenVpnOptions(false, 443, showBalloon);
        opUDP53.Click += (a, b) => SetOpenVpnOptions(false, 53, showBalloon);
        opTCP443.Click += (a, b) => SetOpenVpnOptions(true, 443, showBalloon);
        opTCP53.Click += (a, b) => SetOpenVpnOptions(true, 53, showBalloon);

        preferredOvpnItem.DropDownItems.AddRange(new[] { opDefault, opUDP443, opUDP53, opTCP443, opTCP53 });
        ret.Items.Add(preferredOvpnItem);

        var opDNSleak = new ToolStripMenuItem("Enable DNS Leak Protection");
        // The toggle reads the stored value again at click time and writes its negation, so it
        // does not depend on the item's check mark.
        opDNSleak.Click += (x, y) => SettingsStore.SetAbsValue<bool>("DnsLeak", !SettingsStore.GetAbsValue<bool>("DnsLeak", false, true));
        opDNSleak.Checked = SettingsStore.GetAbsValue<bool>("DnsLeak", false, true);
        ret.Items.Add(opDNSleak);

        var opAutoConnect = new ToolStripMenuItem("Auto-Connect on Program Start");
        opAutoConnect.Click += (x, y) => setAutoConnect(showMessage);
        opAutoConnect.Checked = SettingsStore.GetAbsValue<bool>("AutoConnect", false, true);
        ret.Items.Add(opAutoConnect);

        var opAutoStart = new ToolStripMenuItem("Auto-Start NConnect on Login");
        // The autorun state is read from the registry on each click rather than from
        // SettingsStore.
        opAutoStart.Click += (x, y) => SetAutorun(!isAutorunEnabled());
        opAutoStart.Checked = isAutorunEnabled();
        ret.Items.Add(opAutoStart);
        ret.Items.Add("-");

        var opTrayNotifications = new ToolStripMenuItem("Show Tray Notifications");
        opTrayNotifications.Click += (x, y) => SettingsStore.SetAbsValue<bool>("ShowBaloons", !SettingsStore.GetAbsValue<bool>("ShowBaloons", true, true));
        opTrayNotifications.Checked = SettingsStore.GetAbsValue<bool>("ShowBaloons", true, true);
        ret.Items.Add(opTrayNotifications);

        var opUIResetLayout = new ToolStripMenuItem("Reset UI Layout");
        opUIResetLayout.Click += (x, y) => resetLayout();
        ret.Items.Add(opUIResetLayout);

        var opLayoutAuto = new ToolStripMenuItem("Auto-Layout");
        opLayoutAuto.Click += (x, y) => SettingsStore.SetAbsValue<bool>("LayoutOnResize", !SettingsStore.GetAbsValue<bool>("LayoutOnResize", true, true));
        opLayoutAuto.Checked = SettingsStore.GetAbsValue<bool>("LayoutOnResize", true, true);
        ret.Items.Add(opLayoutAuto);

        var opUIMinimizeOnConnect = new ToolStripMenuItem("Minimize on Connect");
        opUIMinimizeOnConnect.Click += (x, y) => SettingsStore.SetAbsValue<bool>("MinimizeOnConnect", !SettingsStore.GetAbsValue<bool>("MinimizeOnConnect", false, true));
        opUIMinimizeOnConnect.Checked = SettingsStore.GetAbsValue<bool>("MinimizeOnConnect", false, true);
        ret.Items.Add(opUIMinimizeOnConnect);
        ret.Items.Add("-");

        var opAbout = new ToolStripMenuItem("About...");
        opAbout.Click += (x, y) => showAbout();
        ret.Items.Add(opAbout);

        return ret;
    }

    /// <summary>
    /// Stores the OpenVPN protocol flag and port, and forces OpenVPN to be the preferred protocol
    /// when another specific protocol was selected. The "ask each time" setting is left unchanged
    /// and produces no balloon.
    /// </summary>
    static void SetOpenVpnOptions(bool? tcp, int? port, Action<string> showBalloon)
    {
        SettingsStore.SetAbsValue<bool?>("PreferredOpenVPN_TCP", tcp);
        // The port is stored as -1 rather than null, matching how the menu reads the default state
        // ("port < 0").
        if (port == null) port = -1;
        SettingsStore.SetAbsValue<int?>("OpenVPNPort", port);
        // For example, with PreferredVPN set to "SSTP", picking TCP 443 switches the preference to
        // OpenVPN and shows the balloon.
        if (SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) != "" && SettingsStore.GetAbsValue<string>("PreferredVPN", "OpenVPN", true) != "OpenVPN")
        {
            SettingsStore.SetAbsValue<string>("PreferredVPN", "OpenVPN");
            showBalloon("Preferred VPN protocol changed to OpenVPN.");
        }
    }

    /// <summary>
    /// Adds the executable path under the current user's Run key, or removes that value, so the
    /// program starts at login. Registry errors are passed to CatchMe.WTF with a permissions hint
    /// instead of propagating.
    /// </summary>
    static void SetAutorun(bool value)
    {
        try
        {
            if (value)
            {
                string exepath = Application.ExecutablePath;
                using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");

                key.SetValue("NetBalancer", exepath);
            }
            else
            {
                using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");

                // The existence check matters because RegistryKey.DeleteValue(name) throws when
                // the value is missing.
                if (key.GetValue("NetBalancer") != null)
                {
                    key.DeleteValue("NetBalancer");
                }
            }
        } catch(Exception ex)
        {
            CatchMe.WTF(ex, "Error on setting auto-start, please make sure you have enough user persmissions.");
        }
    }
    
    /// <summary>
    /// CreateSubKey opens the Run key, or creates it if absent. Any exception, or a missing value,
    /// reports autorun as disabled.
    /// </summary>
    static bool isAutorunEnabled()
    {
        try
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");

            object val = key.GetValue("NetBalancer", null);
            return val != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turning auto-connect off takes effect immediately. Turning it on only happens in the lambda
    /// passed to MessageDialog, which showMessage displays as a panel.
    /// </summary>
    static void setAutoConnect(Action<ItemPanel> showMessage)
    {
        if (SettingsStore.GetAbsValue<bool>("AutoConnect", false, true))
        {
            SettingsStore.SetAbsValue<bool>("AutoConnect", false);
            return;
        }

        var q = new MessageDialog(
            "AUTO-CONNECT",
            "This option will set NConnect to automatically connect on start-up to the last used VPN server.\r\n" +
            "Are you sure?",
            "AUTO-CONNECT",
            "CANCEL",
            () => SettingsStore.SetAbsValue<bool>("AutoConnect", true),
            null
        );
        showMessage(q);
    }

    static void showAbout()
    {
        // The About item opens OptionsForm as a modal dialog.
        new OptionsForm().ShowDialog();
    }
}
