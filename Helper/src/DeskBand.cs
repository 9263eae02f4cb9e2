using System;
using System.Runtime.InteropServices;

namespace SeriousBit.NetBalancer.DeskBand.Utils
{
    /// <summary>
    /// The shell's desk-band interface (ITrayDeskBand in the Windows SDK).
    /// </summary>
    [ComImport]
    [Guid("6D67E846-5B9C-4db8-9CBC-DDE12F4254F1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITrayDeskband
    {
        [PreserveSig]
        int ShowDeskBand([In, MarshalAs(UnmanagedType.Struct)] ref Guid clsid);

        [PreserveSig]
        int HideDeskBand([In, MarshalAs(UnmanagedType.Struct)] ref Guid clsid);

        [PreserveSig]
        int IsDeskBandShown([In, MarshalAs(UnmanagedType.Struct)] ref Guid clsid);

        [PreserveSig]
        int DeskBandRegistrationChanged();
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// Writes the exception to the console, where the setup's log is kept.
        /// </summary>
        public static void LogException(this Exception exception)
        {
            Console.WriteLine(exception);
        }
    }
}
