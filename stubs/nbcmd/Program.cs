// Stand-in for the product's command-line tool (nbcmd.exe), with the three calls the setup helper
// makes, done against the service program beside it:
//   ass   starts the service and waits until it answers over IPC;
//   asp   asks the service to stop (SIGTERM, as a service stop) and waits for it to end;
//   ar <to> <from> <subject> <attach>   writes a report of what the service answers to
//         nbcmd-report.txt in the temporary folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

public static class CommandLineTool
{
    private const string ServiceExe = "SeriousBit.NetBalancer.Service.exe";

    public static int Main(string[] args)
    {
        ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        switch (args.Length > 0 ? args[0] : "")
        {
            case "ass":
                return StartService();
            case "asp":
                return StopService();
            case "ar":
                return Report(args);
            default:
                Console.WriteLine("usage: nbcmd ass | asp | ar <to> <from> <subject> <attach>");
                return 2;
        }
    }

    private static VpnManager Connect()
    {
        var manager = (VpnManager)Activator.GetObject(typeof(VpnManager), VpnManager.ServiceUri);
        try
        {
            manager.GetState();
            return manager;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Process[] ServiceProcesses()
    {
        return Process.GetProcesses().Where(p =>
        {
            try
            {
                // Under Mono the process is named after the runtime; its command line names the program.
                return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(ServiceExe);
            }
            catch (Exception)
            {
                return false;
            }
        }).ToArray();
    }

    private static int StartService()
    {
        if (Connect() != null)
        {
            Console.WriteLine("The service is running.");
            return 0;
        }
        var dir = Path.GetDirectoryName(typeof(CommandLineTool).Assembly.Location);
        // Detached, with its output in the temporary folder, so it holds no pipe of its caller.
        var log = Path.Combine(Path.GetTempPath(), "service.log");
        var psi = new ProcessStartInfo("sh", "-c \"exec mono " + ServiceExe + " >>'" + log + "' 2>&1 </dev/null &\"") { WorkingDirectory = dir, UseShellExecute = false };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process.Start(psi);
        for (var i = 0; i < 100; i++)
        {
            Thread.Sleep(200);
            if (Connect() != null)
            {
                Console.WriteLine("The service started.");
                return 0;
            }
        }
        Console.WriteLine("The service did not start.");
        return 1;
    }

    private static int StopService()
    {
        foreach (var process in ServiceProcesses())
        {
            Mono.Unix.Native.Syscall.kill(process.Id, Mono.Unix.Native.Signum.SIGTERM);
            // Mono cannot wait for a process it did not start: watch /proc instead.
            for (var i = 0; i < 75 && Directory.Exists("/proc/" + process.Id); i++)
            {
                Thread.Sleep(200);
            }
            if (Directory.Exists("/proc/" + process.Id))
            {
                Console.WriteLine("The service did not stop.");
                return 1;
            }
        }
        Console.WriteLine("The service is stopped.");
        return 0;
    }

    private static int Report(string[] args)
    {
        var manager = Connect();
        var lines = new[] { "To: " + Arg(args, 1), "From: " + Arg(args, 2), "Subject: " + Arg(args, 3), "Attach: " + Arg(args, 4), "Time: " + DateTime.Now.ToString("s") };
        lines = lines.Concat(manager == null
            ? new[] { "Service: not running" }
            : new[] { "Service: " + manager.GetProductName(), "State: " + manager.GetState() }
                .Concat(manager.Messages.Select(m => m.Time.ToString("s") + " " + m.Type + " " + m.Message))).ToArray();
        var path = Path.Combine(Path.GetTempPath(), "nbcmd-report.txt");
        File.WriteAllLines(path, lines);
        Console.WriteLine("Report written to " + path);
        return 0;
    }

    private static string Arg(string[] args, int index)
    {
        return args.Length > index ? args[index] : "";
    }
}
