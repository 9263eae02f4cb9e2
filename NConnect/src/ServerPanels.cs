/*
 * Two panels for VPN servers. ServerListPanel keeps a filtered, ordered server array and shows the
 * connected server first. It turns each server into a pair of rows and maps mouse hover and clicks
 * on those rows back to server objects, which it raises through events. ServerInfoPanel shows the
 * rows for one server and sets the connect button's label and enabled state from the connection
 * state its callers report. ShowServer must run with a non-null server before RefreshPing.
 * ServerInfoPanel also calls UpdateConnectionState on every mouse move, so its three-second settle
 * timer is checked again without a new state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NConnect;
using NConnectivity.VPN;

public class ServerListPanel : ItemPanel
{
    /// <summary>
    /// Null until SetServers runs; after that it holds the filtered array in its recent-connect
    /// order.
    /// </summary>
    private VpnServerHolder[] serverList;
    private VpnServerHolder current;

    /// <summary>
    /// Matched by name when rows are built; drawn in black, and passed as-is to PinnedChanged when
    /// PIN is clicked.
    /// </summary>
    private VpnServerHolder pinned;

    public event Action<VpnServerHolder> ServerSelected;

    public event Action<VpnServerHolder> ServerMenuRequested;

    public event Action Refreshed;

    public event Action<VpnServerHolder> PinnedChanged;

    /// <summary>
    /// Both markers are the panel's only entries and are placed at absolute coordinates derived
    /// from the panel's own Location.
    /// </summary>
    private readonly Marker refreshMarker;
    private readonly Marker pinMarker;

    /// <summary>
    /// REFRESH reloads the list and PIN pins the selected server; the search filter and the
    /// recent connects order the rows (see SetServers).
    /// </summary>
    public ServerListPanel() : base("VPN SERVERS")
    {
        this.Title = Localizer.Translate("VPN SERVERS");
        this.TextAlignment = HorizontalAlignment.Left;
        this.Size = new Size(AppConstants.LensSize, 300);
        this.refreshMarker = new Marker { Text = Localizer.Translate("REFRESH") };
        this.pinMarker = new Marker { Text = Localizer.Translate("PIN") };
        this.refreshMarker.Clicked += this.OnRefreshClicked;
        this.pinMarker.Clicked += this.OnPinClicked;
        this.Entries = new[] { this.refreshMarker, this.pinMarker };
        // Marker positions are absolute, so they must be recomputed whenever the panel moves or is
        // resized, or they would stay behind.
        this.LocationChanged += point => this.PlaceMarkers();
        this.SizeChanged += size => this.PlaceMarkers();
        this.PlaceMarkers();
    }

    private void PlaceMarkers()
    {
        // Both sit 5 px below the top edge. PIN starts 26 + 32 = 58 px left of the right edge and
        // REFRESH 26 + 88 = 114 px, so REFRESH is 56 px further left.
        this.refreshMarker.SetLocation(new PointF(this.Location.X + this.Size.Width - 26 - 8 * 11, this.Location.Y + 5));
        this.pinMarker.SetLocation(new PointF(this.Location.X + this.Size.Width - 26 - 8 * 4, this.Location.Y + 5));
    }

    public void SetServers(
      VpnServerHolder[] servers,
      string filter,
      string[] order)
    {
        // A blank filter keeps the caller's array itself rather than a copy.
        if (Filters.IsBlank(filter))
        {
            this.serverList = servers;
        }
        else
        {
            this.serverList = servers.Where(o => o.MatchesSearch(filter)).ToArray();
        }
        if (this.serverList.Length != 0)
        {
            // OrderBy is stable. Names found in order sort by their index, and the rest get
            // int.MaxValue and keep their relative order at the end; e.g. order {"b","a"} with
            // servers a,b,c gives b,a,c. Array.IndexOf throws if order is null and the list is not
            // empty.
            VpnServerHolder[] array = this.serverList.OrderBy(o =>
            {
                int index = Array.IndexOf<string>(order, o.Name);
                return index < 0 ? int.MaxValue : index;
            }).ToArray();
            this.serverList = array;
        }
        this.FormatContent();
    }

    /// <summary>
    /// Each server becomes two consecutive rows: "Name\tCountryCode" near-aligned, then the IP
    /// far-aligned. So rows 2k and 2k+1 always belong to the same server, which the mouse handlers
    /// rely on.
    /// </summary>
    private void FormatContent()
    {
        List<InfoRow> list = new List<InfoRow>();
        // The connected server always goes first in red, even if the filter would have removed it.
        if (this.current != null)
        {
            list.Add(new InfoRow(this.current.Name + "\t" +
                this.current.CountryCode, Color.Red,
                StringAlignment.Near));
            list.Add(new InfoRow(this.current.IP, Color.Red,
                StringAlignment.Far));
        }
        if (this.serverList != null)
        {
            foreach (VpnServerHolder vpnServerHolder in this.serverList)
            {
                // Compared by name, so the connected server is not listed a second time even if
                // the list holds a different object for it.
                if (this.current == null || !(vpnServerHolder.Name == this.current.Name))
                {
                    // The pinned rows show the pinned object's own fields, not those of the list
                    // entry with the same name.
                    if (this.pinned != null && vpnServerHolder.Name == this.pinned.Name)
                    {
                        list.Add(new InfoRow(this.pinned.Name
                            + "\t" + this.pinned.CountryCode,
                            Color.Black, StringAlignment.Near));
                        list.Add(new InfoRow(this.pinned.IP,
                            Color.Black, StringAlignment.Far));
                    }
                    else
                    {
                        list.Add(new InfoRow(vpnServerHolder.Name
                            + "\t" + vpnServerHolder.CountryCode,
                            Color.Empty, StringAlignment.Near));
                        list.Add(new InfoRow(vpnServerHolder.IP,
                            StringAlignment.Far));
                    }
                }
            }
        }
        // Assigning Buttons replaces every row, so each call fully rebuilds the display.
        base.Buttons = list.ToArray();
    }

    public override void HandleMouseMove(MouseEventArgs e)
    {
        base.HandleMouseMove(e);
        if (this.Buttons != null)
        {
            for (int i = 0; i < this.Buttons.Length; i++)
            {
                Rectangle textLocation = this.GetRowRect(i);
                // The hit area is one pixel taller than the row rectangle.
                textLocation.Height++;
                if (GeometryExtensions.Contains(e.Location, textLocation))
                {
                    // Odd rows are IP rows, so the selection snaps to the server's name row; e.g.
                    // hovering row 5 selects row 4.
                    int value = (i % 2 == 0) ? i : (i - 1);
                    this.SelectedIndex = value;
                    return;
                }
            }
        }
        // Reached only when no row is hit, which clears the selection.
        this.SelectedIndex = null;
    }

    public override void HandleMouseDown(MouseEventArgs e)
    {
        base.HandleMouseDown(e);
        if (this.SelectedIndex != null && this.ServerSelected != null)
        {
            // The selected row is a name row of the form "Name\tCountryCode", so cutting at the
            // tab yields the name used to find the server.
            string name = this.Buttons[this.SelectedIndex.Value].Label;
            name = name.Substring(0, name.IndexOf('\t'));
            // The connected server is listed first but may be absent from serverList after
            // filtering, or before any list is set, so it is added back before matching by name.
            VpnServerHolder vpnServerHolder = (this.serverList ?? new VpnServerHolder[0])
                .Union(new VpnServerHolder[]
                {
                        this.current
                })
                .FirstOrDefault(o => o.Name == name);
            // When nothing matches the name, no event is raised.
            if (vpnServerHolder != null)
            {
                this.ServerSelected(vpnServerHolder);
            }
        }
    }

    /// <summary>
    /// Does the same row-to-server lookup as HandleMouseDown, but raises ServerMenuRequested
    /// instead of ServerSelected.
    /// </summary>
    public override void HandleHoverEmpty(Point e)
    {
        if (this.SelectedIndex != null && this.ServerMenuRequested != null)
        {
            string name = this.Buttons[this.SelectedIndex.Value].Label;
            name = name.Substring(0, name.IndexOf('\t'));
            VpnServerHolder vpnServerHolder = (this.serverList ?? new VpnServerHolder[0])
                .Union(new VpnServerHolder[]
            {
                        this.current
            })
                .FirstOrDefault(o => o.Name == name);
            if (vpnServerHolder != null)
            {
                this.ServerMenuRequested(vpnServerHolder);
            }
        }
    }

    /// <summary>
    /// The red first row depends on this field, so the rows are rebuilt straight away.
    /// </summary>
    public void SetCurrentServer(VpnServerHolder current)
    {
        this.current = current;
        this.FormatContent();
    }

    public void SetPinnedServer(VpnServerHolder pinned)
    {
        this.pinned = pinned;
        this.FormatContent();
    }

    /// <summary>
    /// Returns the top entry after filtering and ordering, which is not necessarily the connected
    /// server. Returns null before SetServers or when the filter matched nothing.
    /// </summary>
    public VpnServerHolder GetFirstFilteredServer()
    {
        VpnServerHolder[] array = this.serverList;
        if (array == null)
        {
            return null;
        }
        return array.FirstOrDefault();
    }

    /// <summary>
    /// Get-only, so it is assigned once in the constructor and holds just the two markers.
    /// </summary>
    public override IEnumerable<IDrawable> Entries
    {
        get;
    }

    private static readonly Font text = new Font(
        FontFamily.GenericMonospace,
        10.799999f, FontStyle.Bold);

    private void OnRefreshClicked()
    {
        // Copying the delegate first means the null check and the call see the same handler list.
        Action action = this.Refreshed;
        if (action == null)
        {
            return;
        }
        action();
    }

    private void OnPinClicked()
    {
        Action<VpnServerHolder> action = this.PinnedChanged;
        if (action == null)
        {
            return;
        }
        // Passes the stored pinned server, which may be null, not the hovered row.
        action(this.pinned);
    }
}
/// <summary>
/// Server detail info panel
/// </summary>
public class ServerInfoPanel : ItemPanel
{
    /// <summary>
    /// Null means no server is shown, in which case IsOpen reports false and UpdateConnectionState
    /// does nothing.
    /// </summary>
    private VpnServerHolder serverHolder;
    private readonly ImageButton connect;
    /// <summary>
    /// The last ping value seen by RefreshPing; used only to skip rewriting the label when nothing
    /// changed.
    /// </summary>
    private long? ping;

    public ServerInfoPanel()
      : base("VPN SERVER INFO")
    {
        this.state = VpnConnectionState.Disconnected;
        this.stateChangeTimeStamp = DateTime.Now;
        int width = AppConstants.ExpandedLensSize;
        this.Size = new Size(width, 120);
        this.Title = Localizer.Translate("VPN SERVER INFO", 501, new object[0]);
        ImageButton connectButton = new ImageButton(null);
        connectButton.Text = Localizer.Translate("CONNECT", 24, new object[0]);
        this.connect = connectButton;
        // The connect button is the only entry in Rows; the server details go in Buttons, built by
        // ShowServer.
        this.Rows = new ImageButton[]
        {
            this.connect
        };
        this.MouseMove += this.ServerInfoPanel_MouseMove;
    }

    private VpnConnectionState state;
    private DateTime stateChangeTimeStamp;

    public override bool IsOpen
    {
        get
        {
            // The panel counts as open only while a server is shown, whatever was assigned.
            return base.IsOpen && this.serverHolder != null;
        }
        set
        {
            base.IsOpen = value;
        }
    }

    public void UpdateConnectionState(string serverName, VpnConnectionState state)
    {
        if (this.serverHolder == null)
        {
            return;
        }
        // A state reported for another server name, including null from mouse moves, leaves the
        // stored state unchanged.
        VpnConnectionState vpnConnectionState = (this.serverHolder.Name == serverName) ? state : this.state;
        if (this.state != vpnConnectionState)
        {
            this.state = vpnConnectionState;
            // The timestamp resets only on a real change, so repeated calls with the same state do
            // not restart the three-second wait.
            this.stateChangeTimeStamp = DateTime.Now;
        }
        // Example: Connecting begins at t=0. At t=1 s the button is disabled; from t=3 s it is
        // enabled and highlighted, so the user can act on a stalled transition.
        bool settled = (DateTime.Now - this.stateChangeTimeStamp).TotalSeconds >= 3.0;
        this.connect.IsHighlighted = false;
        switch (vpnConnectionState)
        {
            case VpnConnectionState.Connected:
                this.connect.Text = Localizer.Translate("DISCONNECT", 25, new object[0]);
                this.connect.IsAlternate = true;
                this.connect.IsDisabled = false;
                this.connect.IsHighlighted = false;
                return;
            case VpnConnectionState.Disconnected:
                this.connect.Text = Localizer.Translate("CONNECT", 24, new object[0]);
                this.connect.IsAlternate = false;
                this.connect.IsDisabled = false;
                this.connect.IsHighlighted = false;
                return;
            case VpnConnectionState.Connecting:
                this.connect.Text = Localizer.Translate("CONNECTING", 26, new object[0]);
                this.connect.IsAlternate = false;
                this.connect.IsDisabled = !settled;
                this.connect.IsHighlighted = settled;
                return;
            case VpnConnectionState.Disconnecting:
                this.connect.Text = Localizer.Translate("DISCONNECTING", 27, new object[0]);
                this.connect.IsAlternate = false;
                this.connect.IsDisabled = !settled;
                this.connect.IsHighlighted = settled;
                return;
            // The two external states show the same CONNECT button as Disconnected.
            case VpnConnectionState.Exteranl:
                this.connect.Text = Localizer.Translate("CONNECT", 24, new object[0]);
                this.connect.IsAlternate = false;
                this.connect.IsDisabled = false;
                this.connect.IsHighlighted = false;
                return;
            case VpnConnectionState.ExternalOnly:
                this.connect.Text = Localizer.Translate("CONNECT", 24, new object[0]);
                this.connect.IsAlternate = false;
                this.connect.IsDisabled = false;
                this.connect.IsHighlighted = false;
                return;
            default:
                // Any other enum value throws rather than leaving the button in an old state.
                throw new NotSupportedException(string.Format("{0} connection state is not supprted", vpnConnectionState));
        }
    }

    public void RefreshPing()
    {
        // Requires ShowServer to have been called with a non-null server first. Two nullable
        // values differ if their values differ or exactly one is null; the label is only rewritten
        // on a change.
        if (this.ping != this.serverHolder.Ping)
        {
            this.ping = this.serverHolder.Ping;
            this.UpdatePing(this.serverHolder.Ping);
        }
    }

    private void UpdatePing(long? ping)
    {
        string text;
        // null shows "...", a negative value shows Timeout, and anything else shows e.g. "42 ms".
        if (ping == null)
        {
            text = "...";
        }
        else
        {
            if (ping < 0)
            {
                text = Localizer.Translate("Timeout", 503, new object[0]);
            }
            else
            {
                text = ping + " " + Localizer.Translate("ms", 69, new object[0]);
            }
        }
        // Finds the ping row by its translated prefix. If no server was shown, there is no such
        // row and nothing changes.
        InfoRow row = base.Buttons.FirstOrDefault((InfoRow o) => o.Label.StartsWith(Localizer.Translate("Ping", 502, new object[0])));
        if (row != null)
        {
            row.Label = Localizer.Translate("Ping", 502, new object[0]) + "\t" + text;
        }
    }

    public void ShowServer(VpnServerHolder serverHolder, VpnConnectionState state)
    {
        this.serverHolder = serverHolder;
        List<InfoRow> list = new List<InfoRow>();
        if (this.serverHolder != null)
        {
            string text = string.Join(", ", (from o in new string[]
            {
                    this.serverHolder.City,
                    this.serverHolder.Country
            }
            where !string.IsNullOrEmpty(o)
            select o).ToArray<string>());
            // If city plus country is over 28 characters, the country code is used instead; e.g.
            // "San Francisco, United States of America" (39) becomes "San Francisco, US". Empty
            // parts are dropped, so no stray comma appears.
            if (text.Length > 28)
            {
                text = string.Join(", ", (from o in new string[]
                {
                        this.serverHolder.City,
                        this.serverHolder.CountryCode
                }
                where !string.IsNullOrEmpty(o)
                select o).ToArray<string>());
            }
            // Custom servers get a "(custom)" suffix; all others show the name plus a domain
            // suffix.
            list.Add(this.serverHolder.IsCustom ? new InfoRow(this.serverHolder.Name + " (" + Localizer.Translate("custom", 505, new object[0]) + ")", StringAlignment.Center) : new InfoRow(this.serverHolder.Name + ".vpn.example", StringAlignment.Center));
            list.Add(new InfoRow(Localizer.Translate("In", 506, new object[0]) + "\t" + text, Color.Empty, StringAlignment.Near)
            {
                IsEmphasized = true,
                Alignment = StringAlignment.Center
            });
            list.Add(new InfoRow(Localizer.Translate("IP", 50, new object[0]) + "\t" + this.serverHolder.IP, Color.Empty, StringAlignment.Near)
            {
                IsEmphasized = true,
                Alignment = StringAlignment.Center
            });
            // Empty rows act as vertical spacers and are counted in the height.
            list.Add(new InfoRow("", Color.Empty, StringAlignment.Near));
            // Placeholder that UpdatePing rewrites in place by matching its "Ping" prefix.
            list.Add(new InfoRow(Localizer.Translate("Ping", 502, new object[0]) + "\t...", Color.Empty, StringAlignment.Near)
            {
                Alignment = StringAlignment.Center
            });
            list.Add(new InfoRow("", Color.Empty, StringAlignment.Near));
            string[] protocols = this.serverHolder.Protocols;
            if (protocols != null)
            {
                list.Add(new InfoRow(Localizer.Translate("Protocol", 507, new object[0]) + "\t" + string.Join(", ", this.serverHolder.Protocols), Color.Empty, StringAlignment.Near)
                {
                    IsEmphasized = true,
                    Alignment = StringAlignment.Center
                });
            }
            list.Add(new InfoRow(Localizer.Translate("Capacity", 508, new object[0]) + "\t" + this.serverHolder.CapacityStr, Color.Empty, StringAlignment.Near)
            {
                Alignment = StringAlignment.Center
            });
            // Each extra property is shown as its own "key\tvalue" row.
            foreach (Tuple<string, string> tuple in this.serverHolder.Properties)
            {
                list.Add(new InfoRow(tuple.Item1 + "\t" + tuple.Item2, Color.Empty, StringAlignment.Near)
                {
                    IsEmphasized = true,
                    Alignment = StringAlignment.Center
                });
            }
            // Height grows by 15 px per row on a 45 px base; e.g. 8 rows give 165 px. With no
            // server the size stays as it was.
            this.Size = new Size(this.Size.Width, 45 + 15 * list.Count);
        }
        base.Buttons = list.ToArray();
        if (this.serverHolder != null)
        {
            this.UpdatePing(this.serverHolder.Ping);
        }
        // Passing the shown server's name makes UpdateConnectionState adopt the given state; with
        // no server it returns at once.
        this.UpdateConnectionState((serverHolder != null) ? serverHolder.Name : null, state);
    }

    /// <summary>
    /// Repeats the state check without a new state, so a Connecting or Disconnecting button becomes
    /// enabled once 3 s pass while the mouse moves.
    /// </summary>
    private void ServerInfoPanel_MouseMove(object sender, MouseEventArgs e)
    {
        this.UpdateConnectionState(null, this.state);
    }
}
