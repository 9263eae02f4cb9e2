/*
 * Holds an IP address with its country, city and coordinates, built either from explicit values or
 * from the child elements of an XML element.
 */
using System;
using System.Globalization;
using System.Xml;

public class GeoLocation
{
    public GeoLocation(string ipAddress, string countryCode, string countryName, string city, double latitude, double longitude)
    {
        Ip = ipAddress;
        CountryCode = countryCode;
        CountryName = countryName;
        City = city;
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>
    /// Each named child must exist, or the indexer yields null and reading InnerText throws;
    /// coordinates parse with the invariant culture, so "48.85" needs a dot separator.
    /// </summary>
    public GeoLocation(XmlElement rootNode)
    {
        Ip = rootNode["ip"].InnerText;

        CountryCode = rootNode["country-code"].InnerText;

        CountryName = rootNode["country-name"].InnerText;

        City = rootNode["city"].InnerText;

        Latitude = Convert.ToDouble(rootNode["latitude"].InnerText, CultureInfo.InvariantCulture);

        Longitude = Convert.ToDouble(rootNode["longitude"].InnerText, CultureInfo.InvariantCulture);
    }

    public string Ip { get; set; }

    public string CountryCode { get; set; }

    public string CountryName { get; set; }

    public string City { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }
}
