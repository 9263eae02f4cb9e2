/*
 * Wraps a VpnServer for display on a map: it forwards the server's fields, adds a capacity class,
 * a ping value and a text search, and paints itself as an ellipse marker. Draw reads shared state
 * from CvAssets (connection state, pending server name, current and hovered config, canvas
 * graphics and marker scale) to choose its colours. It then gets the marker bounds from
 * GeometryExtensions.GetBounds. Marker size comes from Capacity, and map position from the
 * Mercator projection of Lat and Lon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using NConnectivity.VPN;

using Newtonsoft.Json;

namespace NConnect
{
    using Events;

    [Serializable]
    public partial class VpnServerHolder : IDrawable
    {
        readonly VpnServer server;

        public VpnServer Server => server;
        public string Name => server.Name;
        public string IP => server.IP;
        public string Country => server.Country;
        public string City => server.City;
        public string CountryCode => server.CountryCode;
        public float Lat => server.Lat;
        public float Lon => server.Lon;
        public float Load => server.Load;
        public string[] Protocols => server.Protocols;
        public List<Tuple<string, string>> Properties => server.Properties;
        public string GetTitle() => "VPN: " + Name; 
        public bool IsCustom => server is CustomVpnServer;
        
        public ServerCapacity Capacity { get; set; } = ServerCapacity.Normal;

        public string CapacityStr
        {
            get
            {

                switch (Capacity) {
                    case ServerCapacity.Micro : return Localizer.Translate("Micro");
                    case ServerCapacity.Small : return Localizer.Translate("Small");
                    case ServerCapacity.Normal: return Localizer.Translate("Normal");
                    case ServerCapacity.Large : return Localizer.Translate("Large");
                    case ServerCapacity.Extra : return Localizer.Translate("Extra");
                    // A cast integer that matches no named capacity ends up here and throws
                    // instead of returning a label.
                    default: throw new ArgumentOutOfRangeException(nameof(Capacity), Capacity, null);
                }
            }
        }

        /// <summary>
        /// True only when some property pair is exactly "P2P" and "Allowed"; when Properties is
        /// null the comparison with true gives false.
        /// </summary>
        public bool P2P => Properties?.Any(Flo => Flo.Item1 == "P2P" && Flo.Item2 == "Allowed") == true;

        public VpnServerHolder(VpnServer server) { this.server = server; }

        [JsonIgnore] public long? Ping { get; set; }

        public PointF LatLon => new PointF(Lat, Lon);
        public void Draw()
        {
            if (CvAssets.State == VpnConnectionState.Connecting || CvAssets.State == VpnConnectionState.Reconnecting) {
                if (CvAssets.PendingVpnServer == Name) {
                    // While this server is being connected, the marker is skipped during the first
                    // half of every second, so repeated redraws make it blink once per second.
                    if (DateTime.Now.Millisecond < 500) return;
                }
            }

            var c = CvAssets;

            var pen   = Pens.Blue;
            var brush = Brushes.Cyan;

            // The current config wins over the hovered one, so a server that is both selected and
            // hovered keeps the orange and yellow look.
            if(c.CurrentConfig?.ConfigId == Id) {
                pen   = new Pen( Color.DarkOrange, 1.6f);
                brush = Brushes.Yellow;
            }
            else if(c.HoveredConfig?.ConfigId == Id) { brush = Brushes.LimeGreen; }

            // A negative ping overrides every earlier brush choice with gray, but the connected
            // state below can still override it with red.
            if (Ping.HasValue && Ping < 0)     brush = Brushes.LightGray;
            
            if (CvAssets.State == VpnConnectionState.Connected && CvAssets.PendingVpnServer == Name) {
                // Pens.Blue is a shared stock pen and must not be disposed, whereas any other pen
                // here was created by this method and would leak if it were replaced without
                // disposal.
                if (pen != Pens.Blue) pen.Dispose();
                pen = new Pen(Color.DarkRed, 1.6f);
                brush = Brushes.Red;
            }

            var rect   = GeometryExtensions.GetBounds(this, c.MarkerOffset, c.MarkerScale, c.MarkerZoom, 0);
            // The shadow sits 2 pixels down and right of the marker and is 1 pixel larger, and it
            // is filled first so the marker covers most of it.
            var shadow = new Rectangle(rect.X + 2, rect.Y + 2, rect.Width + 1, rect.Height + 1);

            using var bShadow = new SolidBrush(Color.FromArgb(100, 50, 50, 50));

            var g = c.CanvasGraphics;

            g.FillEllipse(bShadow,  shadow);
            g.FillEllipse(brush,    rect);
            g.DrawEllipse(pen,      rect);
            if (pen != Pens.Blue) pen.Dispose();
        }

        public PointF GetMapLocation() => CountryMap.ToMercator(LatLon);
        /// <summary>
        /// The enum's integer value n gives a square of 2n+7 pixels, so 0 gives 7×7 and 3 gives
        /// 13×13.
        /// </summary>
        public Size GetMarkerSize() => new Size((int) Capacity * 2 + 7, (int) Capacity * 2 + 7);

        public string GetTooltipText() => Name + " (" + Localizer.Translate("VPN server") + ")" +
                                              "\r\n" + City + ", " + CountryCode +
                                              "\r\n" + Localizer.Translate("IP") + ": " + IP;

        public bool Redraw { get; set; }

        public bool MatchesSearch(string text)
        {
            // Every searchable field goes into one space-separated string, and the match is a
            // case-insensitive substring test, so a query can also match across the boundary
            // between two adjacent fields.
            var prop  = string.Join(" ", Properties.Select(P => P.Item1 + " " + P.Item2));
            var proto = string.Join(" ", Protocols);
            var ip    = IP.RemoveAll(".");
            // The IP appears both as is and after RemoveAll("."), and "p2p" is added only when
            // server.P2P is true.
            var fld   = Name + " " + Country + " " + CountryCode + " " + City + " " + IP + " " + 
                        (server.P2P ? "p2p" : "") + " " + prop + " " + proto + " " + ip;

            return fld.Contains(text, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
