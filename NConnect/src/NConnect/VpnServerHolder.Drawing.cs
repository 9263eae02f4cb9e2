using System;
using System.Drawing;

namespace NConnect
{
    public partial class VpnServerHolder
    {
        /// <summary>
        /// Servers are told apart by name.
        /// </summary>
        public string Id => Name;

        [field: NonSerialized]
        public Anchor CvAssets { get; set; }

        public PointF Location => GetMapLocation();

        public Size Size => GetMarkerSize();

        public string Text => GetTooltipText();
    }
}
