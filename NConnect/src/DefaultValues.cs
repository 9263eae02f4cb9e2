public static class DefaultValues
{
    /// <summary>
    /// No preference: OpenVPN takes the protocol its config names.
    /// </summary>
    public static readonly bool? PreferredOpenVpnTcp = null;
}
