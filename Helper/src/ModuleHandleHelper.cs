using System;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// Asks the OS for a loaded kernel driver (Linux's /proc/modules and /sys/module).
/// </summary>
internal static class ModuleHandleHelper
{
    /// <summary>
    /// The load address of the named module, or zero when it is not loaded.
    /// </summary>
    public static IntPtr FindModuleHandle(string name)
    {
        var line = Modules().FirstOrDefault(f => string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase));
        return line == null ? IntPtr.Zero : new IntPtr(Math.Max(1, ParseAddress(line[line.Length - 1])));
    }

    /// <summary>
    /// The module's version "major.minor.build" packed as Int2Ver reads it, or zero.
    /// </summary>
    public static uint GetModuleVersion(IntPtr handle)
    {
        var line = Modules().FirstOrDefault(f => Math.Max(1, ParseAddress(f[f.Length - 1])) == handle.ToInt64());
        var file = line == null ? null : Path.Combine("/sys/module", line[0], "version");
        if (file == null || !File.Exists(file))
        {
            return 0;
        }
        var parts = File.ReadAllText(file).Trim().Split('.').Select(p => uint.TryParse(p, out var n) ? n : 0).Concat(new uint[3]).ToArray();
        return (parts[1] & 0xFF) << 24 | (parts[2] & 0xFF) << 16 | (parts[0] & 0xF) << 12;
    }

    private static string[][] Modules()
    {
        return File.Exists("/proc/modules")
            ? File.ReadAllLines("/proc/modules").Select(l => l.Split(' ')).Where(f => f.Length >= 6).ToArray()
            : new string[0][];
    }

    private static long ParseAddress(string text)
    {
        long address;
        return long.TryParse(text.Replace("0x", ""), NumberStyles.HexNumber, null, out address) ? address : 0;
    }
}
