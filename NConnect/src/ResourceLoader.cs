/*
 * Reads embedded resources: bitmaps from the executing assembly under the NConnect.Images prefix,
 * and a 64x64 icon from the entry assembly. LoadIcon returns null when there is no entry assembly
 * or the icon resource is not found.
 */
using System.Drawing;
using System.Reflection;

internal static class ResourceLoader
{
    public static Bitmap LoadImage(string imageName)
    {
        var assembly = Assembly.GetExecutingAssembly();

        return new Bitmap(assembly.GetManifestResourceStream("NConnect.Images." + imageName));
    }

    public static Icon LoadIcon()
    {
        var assembly = Assembly.GetEntryAssembly();

        if (assembly != null)
        {
            using (var iconStream = assembly.GetManifestResourceStream("SeriousBit.NetBalancer.UI.icon.ico"))
            {
                if (iconStream != null)
                {
                    return new Icon(iconStream, 64, 64);
                }
            }
        }

        return null;
    }
}
