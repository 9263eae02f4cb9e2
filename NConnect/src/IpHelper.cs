/*
 * Looks up a country, city and latitude/longitude for an IP address from an embedded CSV of
 * address ranges. The CSV is parsed once, on the first lookup, into ranges with big-integer
 * bounds. Each lookup scans the ranges in file order and takes the first one of the same address
 * family that contains the address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using PointF = System.Drawing.PointF;
using Microsoft.FSharp.Core;

/// <summary>
/// Where an address is, from the address ranges the client ships (ip-locations.csv).
/// </summary>
public static class IpHelper
{
    private static readonly Lazy<Range[]> Ranges = new Lazy<Range[]>(LoadRanges);

    public static FSharpOption<Location> GetLocation(IPAddress address)
    {
        if (address == null)
        {
            return FSharpOption<Location>.None;
        }
        var value = ToNumber(address);
        var range = Ranges.Value.FirstOrDefault(r => r.Family == address.AddressFamily && r.First <= value && value <= r.Last);
        return range == null ? FSharpOption<Location>.None : FSharpOption<Location>.Some(range.Location);
    }

    private static BigInteger ToNumber(IPAddress address)
    {
        return new BigInteger(address.GetAddressBytes().Reverse().Concat(new byte[] { 0 }).ToArray());
    }

    private static Range[] LoadRanges()
    {
        using (var stream = typeof(IpHelper).Assembly.GetManifestResourceStream("ip-locations.csv"))
        using (var reader = new StreamReader(stream))
        {
            var ranges = new List<Range>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Lines starting with # and blank lines are skipped.
                if (line.StartsWith("#") || line.Trim().Length == 0)
                {
                    continue;
                }
                // The columns are: first address, last address, country code, country name, city,
                // latitude, longitude. Because lines are split on commas, no field may contain
                // one. Coordinates use the invariant culture, so a decimal point parses in any
                // locale.
                var f = line.Split(',');
                // The range's family comes from its first address; lookups only compare against
                // ranges of the caller's family.
                var first = IPAddress.Parse(f[0]);
                ranges.Add(new Range
                {
                    Family = first.AddressFamily,
                    First = ToNumber(first),
                    Last = ToNumber(IPAddress.Parse(f[1])),
                    Location = new Location(f[2], f[3], f[4],
                        float.Parse(f[5], CultureInfo.InvariantCulture), float.Parse(f[6], CultureInfo.InvariantCulture)),
                });
            }
            return ranges.ToArray();
        }
    }

    private class Range
    {
        public System.Net.Sockets.AddressFamily Family;
        public BigInteger First;
        public BigInteger Last;
        public Location Location;
    }

    public class Location
    {
        private readonly string countryCode;
        private readonly string countryName;
        private readonly string city;
        private readonly PointF point;

        public Location(string countryCode, string countryName, string city, float latitude, float longitude)
        {
            this.countryCode = countryCode;
            this.countryName = countryName;
            this.city = city;
            // Latitude is stored as X and longitude as Y.
            point = new PointF(latitude, longitude);
        }

        /// <summary>
        /// Latitude and longitude, as CountryMap.ToMercator takes them.
        /// </summary>
        public PointF GetPoint() => point;

        public string GetCity() => city;

        public string GetCountryName() => countryName;

        public string GetCountryCode() => countryCode;
    }
}
