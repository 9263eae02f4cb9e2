/*
 * Runs the Updater program under mono against chosen folders and inspects the log left by the
 * setup it launches, checking which components are requested and which programs are started
 * afterwards. RunUpdater deletes the log before each run, so every log read belongs to one run.
 * Private static helpers of UpdaterForm are also called directly by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// RunUpdater treats this fixed temp file as the record of what the update ran.
    /// </summary>
    private static readonly string StandInLog = Path.Combine(Path.GetTempPath(), "setup-stand-in.log");

    private static string RunUpdater(string dir)
    {
        File.Delete(StandInLog);
        var updater = Path.Combine(StandIns.Repo, "Updater", "bin", "Debug", "net48");
        using (var p = StandIns.Start("mono", "Updater.exe dir:" + dir, updater))
        {
            // The updater gets two minutes and must exit with code 0.
            Assert.True(p.WaitForExit(120000));
            Assert.Equal(0, p.ExitCode);
        }
        // The log may appear after the updater has exited, so this waits up to 10 seconds. A
        // missing log yields "", which the first assertion reads as no setup having run.
        StandIns.WaitFor(() => File.Exists(StandInLog) && File.ReadAllLines(StandInLog).Length >= 1, 10);
        return File.Exists(StandInLog) ? File.ReadAllText(StandInLog) : "";
    }

    [Fact]
    public void UpdateDownloadsRunsTheSetupWithFoundComponentsAndStartsThePrograms()
    {
        // With no update host to download from, the updater stops and runs no setup.
        Assert.Equal("", RunUpdater(Path.GetTempPath()));

        var host = "/tmp/update-host-stand-in/";
        var web = StandIns.Start("python3", "stubs/webservices.py --port " + StandIns.FreePort() + " --https-port 443 --cert "
            + host + "host.crt --key " + host + "host.key", StandIns.Repo);
        try
        {
            // The pause gives the web script time to open its ports before the updater connects.
            System.Threading.Thread.Sleep(1500);
            var installer = Path.Combine(StandIns.Repo, "stubs", "installer", "bin", "Debug", "net48", "SetupStandIn.exe");
            var both = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(both);
            // Copies of the installer under the UI and Tray program names make the updater request
            // the ui and tray components. When the copies are started afterwards, they add their
            // own names to the log.
            File.Copy(installer, Path.Combine(both, "BrateNix.NetBalancer.UI.exe"));
            File.Copy(installer, Path.Combine(both, "BrateNix.NetBalancer.Tray.exe"));
            var log = RunUpdater(both);
            Assert.Contains("NetBalancerSetup.exe /sp- /verysilent /norestart /SUPPRESSMSGBOXES /COMPONENTS=agent,ui,tray", log);
            StandIns.WaitFor(() => File.ReadAllText(StandInLog).Contains("Tray.exe") && File.ReadAllText(StandInLog).Contains("UI.exe"), 10);
            Assert.Contains("BrateNix.NetBalancer.UI.exe", File.ReadAllText(StandInLog));
            Assert.Contains("BrateNix.NetBalancer.Tray.exe", File.ReadAllText(StandInLog));

            var neither = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(neither);
            // An empty folder requests only agent, and the following newline proves nothing comes
            // after it.
            Assert.Contains("/COMPONENTS=agent" + Environment.NewLine, RunUpdater(neither));
            Directory.Delete(both, true);
            Directory.Delete(neither, true);
        }
        finally
        {
            web.Kill();
        }
    }

    private static object Call(string name, params object[] args)
    {
        // NonPublic with Static finds private static methods, and the null target is correct
        // because no instance is needed.
        return typeof(Updater.UpdaterForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [Fact]
    public void GetDirTakesTheFirstDirArgument()
    {
        // Only arguments starting with lowercase "dir:" match, and the prefix is stripped. "x" is
        // skipped and the later "dir:/b/" is ignored.
        Assert.Equal("/a/", Call("GetDir", (object)new[] { "x", "dir:/a/", "dir:/b/" }));
        // "DIR:" differs in case and "/dir:" does not start with the prefix, so neither matches
        // and the result is null.
        Assert.Null(Call("GetDir", (object)new[] { "DIR:/a/", "/dir:/b" }));
    }

    [Fact]
    public void ComponentsComeFromTheProgramsInTheFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(dir);
        // An empty file is enough, since only the file's presence decides the result.
        File.WriteAllText(dir + "BrateNix.NetBalancer.Tray.exe", "");
        Assert.False((bool)Call("IsUiInstalled", dir));
        Assert.True((bool)Call("IsTrayInstalled", dir));
        Directory.Delete(dir, true);
    }
}
