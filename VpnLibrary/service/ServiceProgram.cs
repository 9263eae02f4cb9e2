using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Mono.Unix;
using Mono.Unix.Native;

/// <summary>
/// The service: serves VpnManager over IPC until it gets SIGTERM or SIGINT.
/// </summary>
public static class ServiceProgram
{
    public static void Main(string[] args)
    {
        var manager = new VpnManager();
        manager.StartIpcServer();
        Console.WriteLine("Serving {0}", VpnManager.ServiceUri);
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
        manager.StopIpcServer();
        Console.WriteLine("Stopped");
        // The remoting threads would keep the process alive, and Environment.Exit can wait forever
        // on a connection thread that is still closing: end the process without the runtime's shutdown.
        Stdlib._Exit(0);
    }
}

/// <summary>
/// What the setup helper's install_service and uninstall_service register.
/// </summary>
[RunInstaller(true)]
public class ServiceProgramInstaller : Installer
{
    public ServiceProgramInstaller()
    {
        this.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
        this.Installers.Add(new ServiceInstaller { ServiceName = "NetBalancerService", StartType = ServiceStartMode.Automatic });
    }
}
