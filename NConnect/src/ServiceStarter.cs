/*
 * Runs "net start NetBalancerService" hidden with the runas verb and blocks until it exits; a
 * failed launch or any nonzero exit code throws ApplicationException.
 */
using System.Diagnostics;

public static class ServiceStarter
{
    public static void StartNetBalancerService()
    {
        var startInfo = new ProcessStartInfo("net", "start NetBalancerService")
        {
            CreateNoWindow = true,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = "runas",
        };

        using var process = Process.Start(startInfo);

        process?.WaitForExit();

        if (process == null || process.ExitCode != 0)
            throw new System.ApplicationException();
    }
}
