/*
 * Describes a VPN server with location, load and free-form name/value properties. A custom
 * subclass adds credentials and OpenVPN configuration text.
 */
namespace Events
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    [Serializable]
    [Obfuscation(Exclude = true)]
    public class VpnServer
    {
        public string Name { get; set; } = "";

        public string IP { get; set; } = "0.0.0.0";

        public string[] Protocols { get; set; } = { "OpenVPN" };

        public string Country { get; set; }

        public string City { get; set; }

        public string CountryCode { get; set; }

        public float Lat { get; set; }

        public float Lon { get; set; }

        public float Load { get; set; }

        /// <summary>
        /// True only when Properties holds the exact pair ("P2P", "Allowed"); a null list or a
        /// missing pair gives false.
        /// </summary>
        public bool P2P => Properties?.Any(t => t.Item1 == "P2P" && t.Item2 == "Allowed") == true;

        /// <summary>
        /// Defaults to true and turns false only on the exact pair ("Visible", "False"). A null
        /// list also yields true, because null != true.
        /// </summary>
        public bool Visible => Properties?.Any(t => t.Item1 == "Visible" && t.Item2 == "False") != true;

        // ReSharper disable once MemberCanBePrivate.Global
        public List<Tuple<string, string>> Properties { get; set; } = new List<Tuple<string, string>>();
    }

    [Serializable]
    [Obfuscation(Exclude = true)]
    public class CustomVpnServer : VpnServer
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string OpenVPNConfig { get; set; }
    }
}
