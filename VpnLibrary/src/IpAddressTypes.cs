public enum AddressFamilyKind
{
    Unknown,
    IPv4,
    IPv6,
}

public class IPv4Address
{
    public byte[] Ip { get; set; }
}

public class IPv6Address
{
    public byte[] Ip { get; set; }
}

/// <summary>
/// An address of either family in a 16-byte buffer; an IPv4 address fills the first four bytes.
/// </summary>
public class IPAddressValue
{
    public AddressFamilyKind AddressClass { get; set; }

    public byte[] Ip { get; set; }
}
