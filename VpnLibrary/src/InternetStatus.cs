using System;

public static class InternetStatus
{
    /// <summary>
    /// True when a network interface other than loopback is up, null when the OS cannot tell.
    /// </summary>
    public static bool? IsAvailable()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
