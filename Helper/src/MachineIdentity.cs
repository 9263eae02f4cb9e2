using System.IO;
using System.Linq;

/// <summary>
/// What the OS reports for the disk and the firmware (Linux's sysfs).
/// </summary>
internal static class MachineIdentity
{
    /// <summary>
    /// The serial of the first disk that is not a loop, RAM or zram device; empty if none tells.
    /// </summary>
    public static string GetHardDriveId()
    {
        var disks = Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block").OrderBy(d => d) : Enumerable.Empty<string>();
        return disks.Where(d => !new[] { "loop", "ram", "zram" }.Any(Path.GetFileName(d).StartsWith))
            .SelectMany(d => new[] { Path.Combine(d, "serial"), Path.Combine(d, "device", "serial") })
            .Select(ReadFirst).FirstOrDefault(s => s.Length > 0) ?? "";
    }

    /// <summary>
    /// The firmware's serial from DMI; where the firmware tells none, the machine id.
    /// </summary>
    public static string GetBiosSerial()
    {
        return new[] { "/sys/class/dmi/id/product_serial", "/sys/class/dmi/id/board_serial", "/sys/class/dmi/id/product_uuid", "/etc/machine-id" }
            .Select(ReadFirst).FirstOrDefault(s => s.Length > 0) ?? "";
    }

    private static string ReadFirst(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (IOException)
        {
            return "";
        }
        catch (System.UnauthorizedAccessException)
        {
            return "";
        }
    }
}
