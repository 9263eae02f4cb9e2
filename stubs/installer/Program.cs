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
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "setup-stand-in.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
