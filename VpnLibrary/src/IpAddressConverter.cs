/*
 * Converts between System.Net.IPAddress and strings, IPv4Address, IPv6Address and IPAddressValue,
 * whose addresses are held as byte arrays in Ip. ConvertFrom builds an IPAddress from any of
 * these, and ConvertTo unpacks an IPAddress (or null) into one of the three address types,
 * deferring to the base converter otherwise.
 */
using System;
using System.ComponentModel;
using System.Net;

internal class IpAddressConverter : TypeConverter {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
        return sourceType == typeof(IPv4Address) || sourceType == typeof(string) ||
				sourceType == typeof(IPv6Address) || sourceType == typeof(IPAddressValue) ||
				base.CanConvertFrom(context, sourceType);
    }

	public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) 
	{
		return destinationType == typeof(IPv4Address) || destinationType == typeof(IPv6Address) ||
				destinationType == typeof(IPAddressValue) ||
				base.CanConvertTo(context, destinationType);
	}

	public override object ConvertFrom (ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
	{
		if (value is string)
			return IPAddress.Parse((string)value);
		else if (value is IPv4Address)
			return new IPAddress(((IPv4Address)value).Ip);
		else if (value is IPv6Address)
			return new IPAddress(((IPv6Address)value).Ip);
		else if (value is IPAddressValue) {
			IPAddressValue addressValue = (IPAddressValue)value;
			if (addressValue.AddressClass == AddressFamilyKind.IPv4) {
				byte[] ip = new byte[4];
				Array.Copy (addressValue.Ip, 0, ip, 0, 4);
				return new IPAddress (ip);
			} else if (addressValue.AddressClass == AddressFamilyKind.IPv6)
				return new IPAddress (addressValue.Ip);
			else
				return null;
		} else
			return base.ConvertFrom (context, culture, value);
	}
	
	public override object ConvertTo (ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
	{
		// The cast requires value to be an IPAddress or null.
		IPAddress ip = (IPAddress) value;
		if (destinationType == typeof(IPv4Address)) {
			if (ip == null || (ip != null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ) {
				IPv4Address dest = new IPv4Address();
				if (value == null)
					dest.Ip = IPAddress.Any.GetAddressBytes();
				else
					dest.Ip = ip.GetAddressBytes();
				return dest;
			}
		}
		if (destinationType == typeof(IPv6Address)) {
			// A null address becomes ::, while an IPv4 address falls through.
			if (ip == null || (ip != null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ) {
				IPv6Address dest = new IPv6Address();
				if (ip == null)
					dest.Ip = IPAddress.IPv6Any.GetAddressBytes();
				else
					dest.Ip = ip.GetAddressBytes();
				return dest;
			}
		}
		if (destinationType == typeof(IPAddressValue)) {
			IPAddressValue dest = new IPAddressValue();
			// For null, the IPAddressValue is returned with its default contents.
			if (ip != null) {
				byte[] ipBytes = ip.GetAddressBytes ();
				// Both families share one 16-byte layout, told apart by AddressClass.
				byte[] n16Bytes = new byte[16];
				Array.Copy (ipBytes, n16Bytes, ipBytes.Length);
				switch (ip.AddressFamily) {
					case System.Net.Sockets.AddressFamily.InterNetwork:
						dest.AddressClass = AddressFamilyKind.IPv4;
						break;
					case System.Net.Sockets.AddressFamily.InterNetworkV6:
						dest.AddressClass = AddressFamilyKind.IPv6;
						break;
					default:
						dest.AddressClass = AddressFamilyKind.Unknown;
						break;
				}
				dest.Ip = n16Bytes;
			}
			return dest;
		}
		return base.ConvertTo (context, culture, value, destinationType);
	}
}
