/*
 * Provides the shared fixture for the "service" collection and the static helpers the tests use to
 * start processes, hash passwords, find free ports and poll conditions. The constructor runs in a
 * fixed order: pick the web port, start the web script with it, run the VPN server script to
 * completion, start the service under mono, wait for the web port, then attach to the manager.
 * Dispose undoes these steps in reverse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

/// <summary>
/// Starts the web-services stand-in, the local OpenVPN server and the service program, as the
/// README does, and stops them after the tests.
/// </summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Static initializers run in textual order, so Repo must be declared before ServiceDir, which
    /// is built from it.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public static readonly string ServiceDir = Path.Combine(Repo, "VpnLibrary", "service", "bin", "Debug", "net48");
    /// <summary>
    /// This flag is guarded by a lock, so the IPC client channel is registered only once per
    /// process however many times Connect is called.
    /// </summary>
    private static bool channelRegistered;
    private readonly Process web;
    private readonly Process service;

    public StandIns()
    {
        WebPort = FreePort();
        web = Start("python3", Path.Combine(Repo, "stubs", "webservices.py") + " --port " + WebPort, Repo);
        Run("bash", Path.Combine(Repo, "stubs", "vpn-server.sh") + " start");
        service = Start("mono", "SeriousBit.NetBalancer.Service.exe", ServiceDir);
        WaitForPort(WebPort);
        // WaitForPort checks only the web port, so this pause gives the service process time to
        // open its IPC endpoint before Connect.
        Thread.Sleep(1500);
        Manager = Connect();
    }

    public int WebPort { get; }

    /// <summary>
    /// The {0} and {1} placeholders take the username and the password hash.
    /// </summary>
    public string ApiUrl => "http://127.0.0.1:" + WebPort + "/api/internal/vpn?username={0}&password={1}";

    public VpnManager Manager { get; }

    /// <summary>The service's VpnManager over IPC, as the client reaches it.</summary>
    public static VpnManager Connect()
    {
        lock (typeof(StandIns))
        {
            if (!channelRegistered)
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                channelRegistered = true;
            }
        }
        // GetObject only builds a proxy; the service is first reached when a method is called on
        // it.
        return (VpnManager)Activator.GetObject(typeof(VpnManager), VpnManager.ServiceUri);
    }

    public static string Hash(string password, string email)
    {
        // The email is lowercased, so addresses that differ only in case give the same hash. The
        // 64-byte SHA-512 digest always encodes to 88 Base64 characters.
        var bytes = System.Text.Encoding.UTF8.GetBytes(password + email.ToLowerInvariant());
        return Convert.ToBase64String(new System.Security.Cryptography.SHA512Managed().ComputeHash(bytes));
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped before returning, so the
        // caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Start(string file, string args, string dir)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false };
        // Every process started through this helper gets MONO_IOMAP=all.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    public static void Run(string file, string args)
    {
        using (var p = Start(file, args, Repo))
        {
            p.WaitForExit();
        }
    }

    /// <summary>
    /// Polls every 200 ms until the deadline, then checks once more and returns that result, so a
    /// condition met at the very end still counts. Most callers ignore the return value.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (condition())
            {
                return true;
            }
            Thread.Sleep(200);
        }
        return condition();
    }

    private static void WaitForPort(int port)
    {
        WaitFor(() =>
        {
            try
            {
                // A refused connection throws SocketException, which the catch below turns into
                // false, so polling continues.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
    }

    private static string FindRepo()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "All.slnx")))
        {
            // The trailing separator is trimmed first; otherwise GetDirectoryName of "/a/b/" would
            // return "/a/b" and the loop would not climb.
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        return dir;
    }

    public void Dispose()
    {
        try
        {
            // Errors are swallowed because the service may already have stopped.
            Manager.StopIpcServer();
        }
        catch (Exception)
        {
        }
        // A test may have had the client start another service process: stop every one.
        Run("pkill", "-TERM -f SeriousBit.NetBalancer.Service.exe");
        // The service gets 10 seconds to exit after the TERM signal before it is killed.
        if (!service.WaitForExit(10000))
        {
            service.Kill();
        }
        web.Kill();
        Run("bash", Path.Combine(Repo, "stubs", "vpn-server.sh") + " stop");
    }
}

/// <summary>
/// Binding the collection name to this fixture makes xUnit create one StandIns for all tests in
/// "service" and dispose of it after the last one.
/// </summary>
[Xunit.CollectionDefinition("service")]
public class ServiceCollection : Xunit.ICollectionFixture<StandIns>
{
}
