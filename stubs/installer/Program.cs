// Stand-in for the product's installer (the setup the updater downloads) and, copied under their
// names, for the programs it installs: records its own name and the arguments it was given in
// setup-stand-in.log in the temporary folder, then exits 0.
using System;
using System.IO;
using System.Reflection;

public static class Program
{
    public static int Main(string[] args)
    {
        var line = Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args);
        // The updater starts the installed programs together: each line is one O_APPEND write, so
        // neither overwrites the other's.
        var log = new Mono.Unix.UnixFileInfo(Path.Combine(Path.GetTempPath(), "setup-stand-in.log"));
        using (var stream = log.Open(Mono.Unix.Native.OpenFlags.O_WRONLY | Mono.Unix.Native.OpenFlags.O_CREAT | Mono.Unix.Native.OpenFlags.O_APPEND,
            Mono.Unix.Native.FilePermissions.DEFFILEMODE))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine);
            stream.Write(bytes, 0, bytes.Length);
        }
        Console.WriteLine(line);
        return 0;
    }
}
