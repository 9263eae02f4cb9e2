/*
 * Drives the setup helper in two ways. It starts NetHelper.exe as a separate process under mono
 * and checks exit code, console output, settings, registry values and files. It also calls the
 * private static members of CommandLineHost in process through reflection. In-process runs change
 * the working directory and two static flags of the host, and restore them afterwards so later
 * runs start the same way. Settings, the password store and the registry are shared with the
 * helper, so the tests read them back after each run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// The helper's build output; the helper is started from here.
    /// </summary>
    private static readonly string HelperDir = Path.Combine(StandIns.Repo, "Helper", "bin", "Debug", "net48");
    /// <summary>
    /// CommandLineHost is looked up by name in the MainForm assembly for the reflection calls
    /// below.
    /// </summary>
    private static readonly Type Host = typeof(MainForm).Assembly.GetType("CommandLineHost");

    private static Tuple<int, string> RunHelper(params string[] args)
    {
        // Each argument is wrapped in quotes with inner quotes escaped, so values with spaces or
        // quotes arrive as one argument.
        var psi = new ProcessStartInfo("mono", "NetHelper.exe " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            WorkingDirectory = HelperDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // MONO_IOMAP lets the helper's Windows-style paths resolve under mono. PATH puts the
        // helper folder first, so tools placed next to the helper are the ones run.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["PATH"] = HelperDir + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var p = Process.Start(psi))
        {
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return Tuple.Create(p.ExitCode, output);
        }
    }

    private static string RunValue()
    {
        // Mono keeps the registry in files, and this is the current user's Run key. A missing file
        // reads as empty text.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser",
            "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    [Fact]
    public void SettingStepsStoreWhatTheyAreGiven()
    {
        // Cleared first, so the test can see that the unparsable interval abc leaves it unset.
        SettingsStore.SetAbsValue<int?>("GlobalRulesFileInterval", null);
        // Values use = or :, and quotes around a value are removed.
        var run = RunHelper("reglocation", "/priorities_file=\"/etc/p.xml\"", "/priorities_file_interval=7", "/rules_file:/etc/r.xml",
            "/rules_file_interval=abc", "/serial=ABC-123", "/user_name=Alice", "/pwd=secret");
        Assert.Equal(0, run.Item1);
        // reglocation stores the helper's own folder.
        Assert.Equal(HelperDir, SettingsStore.GetAbsValue<string>("ProgramLocation", null, true));
        Assert.Equal("/etc/p.xml", SettingsStore.GetAbsValue<string>("GlobalPriorityFile", null, true));
        // Giving a file also turns on its Use flag.
        Assert.True(SettingsStore.GetAbsValue("UseGlobalPriorityFile", false, true));
        Assert.Equal(7, SettingsStore.GetAbsValue("GlobalPriorityFileInterval", 0, true));
        Assert.Equal("/etc/r.xml", SettingsStore.GetAbsValue<string>("GlobalRulesFile", null, true));
        Assert.True(SettingsStore.GetAbsValue("UseGlobalRulesFile", false, true));
        Assert.Null(SettingsStore.GetAbsValue<int?>("GlobalRulesFileInterval", null, true));
        Assert.Equal("Alice", SettingsStore.GetAbsValue<string>("UserName", null, true));
        // The stored code equals what RegistrationCodeGenerator gives for the user name, the
        // serial and this machine's drive and BIOS ids.
        var code = SettingsStore.GetAbsValue<string>("RegistrationCode", null, true);
        Assert.Equal(RegistrationCodeGenerator.Generate("Alice", "ABC-123", MachineIdentity.GetHardDriveId(), MachineIdentity.GetBiosSerial()), code);
        // The password is stored, but its plain text never appears in the settings file. An empty
        // /pwd= removes it.
        Assert.True(PasswordStore.HasPassword());
        Assert.DoesNotContain("secret", File.ReadAllText(SettingsStore.FilePath));
        RunHelper("/pwd=");
        Assert.False(PasswordStore.HasPassword());
    }

    [Fact]
    public void AutorunStepsWriteAndRemoveTheRunValueButNotInUpdateMode()
    {
        // set_tray_autorun writes the tray executable into the Run value. With /UPDATE the removal
        // leaves it in place, without it the entry goes, and remove_autorun removes it too.
        RunHelper("set_tray_autorun");
        Assert.Contains("SeriousBit.NetBalancer.Tray.exe", RunValue());
        RunHelper("remove_tray_autorun", "/UPDATE");
        Assert.Contains("SeriousBit.NetBalancer.Tray.exe", RunValue());
        Assert.Equal(0, RunHelper("remove_tray_autorun").Item1);
        Assert.DoesNotContain("NetBalancer", RunValue());
        RunHelper("set_tray_autorun");
        RunHelper("remove_autorun");
        Assert.DoesNotContain("NetBalancer", RunValue());
    }

    [Fact]
    public void ServiceStepsStartReportAndStopTheServiceThroughNbcmd()
    {
        // The report step writes to this file in the temp folder, so any leftover is deleted
        // first.
        var report = Path.Combine(Path.GetTempPath(), "nbcmd-report.txt");
        File.Delete(report);
        // Both steps run in one helper process, in the given order.
        var run = RunHelper("start_service", "report");
        Assert.Contains("The service started.", run.Item2);
        Assert.Contains("State: Disconnected", File.ReadAllText(report));
        Assert.Contains("Subject: Uninstall autoreport", File.ReadAllText(report));
        run = RunHelper("stop_execs");
        Assert.Contains("The service is stopped.", run.Item2);
        // Looks through /proc for any process whose command line names the service executable;
        // none may remain.
        Assert.DoesNotContain(Process.GetProcesses(), p => File.Exists("/proc/" + p.Id + "/cmdline") &&
            File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("SeriousBit.NetBalancer.Service.exe"));
    }

    [Fact]
    public void DriverStepsRunTheToolsAndUpdateSkipsTheRemoval()
    {
        // The driver tools print the arguments they were called with, and those are matched here.
        // Under /UPDATE the uninstall call is skipped.
        var run = RunHelper("install_drv", "install_openvpn", "uninstall_drv");
        Assert.Contains("snetcfg.exe (stand-in): -v -l nbdrv.inf -c s -i nt_nbdrv", run.Item2);
        Assert.Contains("CertMgr.exe (stand-in): -add openvpn.cer -c -s -r localMachine TrustedPublisher", run.Item2);
        Assert.Contains("snetcfg.exe (stand-in): -v -u nt_nbdrv", run.Item2);
        Assert.DoesNotContain("-v -u nt_nbdrv", RunHelper("uninstall_drv", "/UPDATE").Item2);
    }

    [Fact]
    public void StepsMonoCannotDoReportAndTheRunGoesOn()
    {
        // These steps only print what they would do under mono. The run still exits 0, and the
        // last step's user name is stored.
        var run = RunHelper("install_service", "regdesk", "showdesk", "hidedesk", "unregdesk", "uninstall_service", "/user_name=Bob");
        Assert.Equal(0, run.Item1);
        Assert.Contains("Installing service...", run.Item2);
        Assert.Contains("Registering toolbar...", run.Item2);
        Assert.Equal("Bob", SettingsStore.GetAbsValue<string>("UserName", null, true));
    }

    private static int RunInProcess(Action<Form> onForm, string formTitle, params string[] args)
    {
        // Set by the watcher thread once the window appears. Join makes the write visible to the
        // test thread.
        var shown = false;
        var old = Environment.CurrentDirectory;
        // The host runs with the helper folder as working directory, as the separate process
        // would.
        Environment.CurrentDirectory = HelperDir;
        // Polls for a visible form with the given title, up to the limit passed to WaitFor, then
        // runs the action on the form's UI thread through Invoke.
        var watcher = new Thread(() =>
        {
            Form form = null;
            StandIns.WaitFor(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == formTitle && f.Visible)) != null, 20);
            if (form != null)
            {
                shown = true;
                form.Invoke(new Action(() => onForm(form)));
            }
        });
        watcher.Start();
        try
        {
            // Main runs on the test thread while the watcher acts on its window.
            var result = (int)Host.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            watcher.Join();
            Assert.True(shown, formTitle + " was not shown");
            return result;
        }
        finally
        {
            // Joined again here so the watcher never outlives a Main that threw.
            watcher.Join();
            Environment.CurrentDirectory = old;
            // Resets the host's static flags so the next in-process run starts fresh.
            Host.GetField("_setup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.GetField("_bContinue", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }
    }

    private static Control Find(Control parent, Func<Control, bool> match)
    {
        // Searches only the direct children, and First throws if none matches.
        return parent.Controls.Cast<Control>().First(match);
    }

    [Fact]
    public void CancelInTheWindowStopsBeforeTheNextStep()
    {
        SettingsStore.SetAbsValue("UserName", "before");
        // show_progress opens the Setup window. The repeated steps lie between it and the
        // user-name step, so a cancel must stop the run before the user name changes.
        var steps = new[] { "show_progress" }.Concat(Enumerable.Repeat("install_openvpn", 30)).Concat(new[] { "/user_name=after" });
        var result = RunInProcess(form => ((Button)Find(form, c => c.Text == "Cancel")).PerformClick(), "Setup", steps.ToArray());
        // Cancel gives exit code 1, and the user name keeps its earlier value.
        Assert.Equal(1, result);
        Assert.Equal("before", SettingsStore.GetAbsValue<string>("UserName", null, true));
    }

    [Fact]
    public void SetPwdAsksTwiceAndKeepsOnlyAMatchingAnswer()
    {
        // Starts with no password, so the first run can show that Cancel stores nothing.
        PasswordStore.RemoveSuperUserPassword();
        RunInProcess(form => ((Button)Find(form, c => c.Text == "Cancel")).PerformClick(), "Set password", "set_pwd");
        Assert.False(PasswordStore.HasPassword());
        RunInProcess(form =>
        {
            var ok = (Button)Find(form, c => c.Text == "OK");
            Find(form, c => c.Name == "password").Text = "pw1";
            Find(form, c => c.Name == "confirm").Text = "pw2";
            // OK stays disabled while the two entries differ, and is clicked once they match.
            Assert.False(ok.Enabled);
            Find(form, c => c.Name == "confirm").Text = "pw1";
            ok.PerformClick();
        }, "Set password", "set_pwd");
        Assert.True(PasswordStore.HasPassword());
        PasswordStore.RemoveSuperUserPassword();
    }

    private static object Call(string name, params object[] args)
    {
        try
        {
            // Unwraps TargetInvocationException so assertions see the exception the method itself
            // threw.
            return Host.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    [Fact]
    public void GetValueStripsOnePairOfQuotesAndTakesTheFirstMatch()
    {
        // Key matching ignores case (/PWD finds /pwd) and the first match wins. One pair of quotes
        // is stripped and a lone quote is kept; an empty value gives "" and a missing key gives
        // null.
        var args = new[] { "/PWD=\"a b\"", "/pwd=second", "/x:\"", "/y=" };
        Assert.Equal("a b", Call("GetValue", args, "/pwd"));
        Assert.Equal("\"", Call("GetValue", args, "/x"));
        Assert.Equal("", Call("GetValue", args, "/y"));
        Assert.Null(Call("GetValue", args, "/z"));
    }

    [Fact]
    public void UpdateIsAnyArgumentContainingItInUpperCase()
    {
        // Any argument containing the text in upper case counts, and a lower-case one does not.
        Assert.True((bool)Call("HasArgument", new[] { "x", "--/UPDATE=1" }, "/UPDATE"));
        Assert.False((bool)Call("HasArgument", new[] { "/update" }, "/UPDATE"));
    }

    [Fact]
    public void Int2VerReadsMajorFromTheHighNibble()
    {
        // Expected: 0x01022000 gives 2.1.2, and 0xFF00F000 gives 15.255.0.
        Assert.Equal("2.1.2", Call("Int2Ver", 0x01022000u));
        Assert.Equal("15.255.0", Call("Int2Ver", 0xFF00F000u));
    }

    [Fact]
    public void RunProcessAllowsListedExitCodesAndRetriesOnceOnTheFilterLimitCode()
    {
        // Run reports the stage and exit code when the code is not allowed. RunProcess returns the
        // output when the code is listed, and an empty list accepts any code.
        Assert.Contains("Exit code at stage 1: 3", Assert.ThrowsAny<Exception>(() => Call("Run", "/bin/sh", "-c \"echo out; exit 3\"", 1, new[] { 0 })).Message);
        Assert.Equal("out\n", Call("RunProcess", "/bin/sh", "-c \"echo out; exit 3\"", 1, new[] { 0, 3 }));
        Assert.Equal("out\n", Call("RunProcess", "/bin/sh", "-c \"echo out; exit 9\"", 1, new int[0]));

        // The first script passes on its second run, the other only on its fifth.
        foreach (var passAt in new[] { 2, 5 })
        {
            // MaxNumFilters is removed before each script so every pass starts without that value.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Network").DeleteValue("MaxNumFilters", false);
            var count = Path.GetTempFileName();
            // The script logs one line per run and passes once the count reaches passAt. Otherwise
            // it prints the code and exits 1.
            var script = "echo x >> " + count + "; [ $(wc -l < " + count + ") -ge " + passAt + " ] && echo passed && exit 0; echo 0x8004a029; exit 1";
            Func<object> run = () => Call("RunProcess", "/bin/sh", "-c \"" + script + "\"", 1, new[] { 0 });
            if (passAt == 2) Assert.Equal("passed\n", run());
            else Assert.ThrowsAny<Exception>(run);
            // Either way the script ran exactly twice: once, then one retry.
            Assert.Equal(2, File.ReadAllLines(count).Length);
            File.Delete(count);
        }
        // After the retries the registry value is 14.
        Assert.Equal(14, Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network").GetValue("MaxNumFilters"));
    }

    [Fact]
    public void DriverInstallRetriesWhenTheToolFails()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var log = Path.Combine(dir, "calls");
        Directory.CreateDirectory(Path.Combine(dir, "drv"));
        var tool = Path.Combine(dir, "drv", "snetcfg.exe");
        // A shell script named like the tool logs its arguments and succeeds only from its second
        // call.
        File.WriteAllText(tool, "#!/bin/sh\necho \"$*\" >> " + log + "\n[ $(wc -l < " + log + ") -ge 2 ]\n");
        // Makes the script executable.
        Mono.Unix.Native.Syscall.chmod(tool, Mono.Unix.Native.FilePermissions.ACCESSPERMS);
        var old = Environment.CurrentDirectory;
        // InstallLWF runs from the temporary folder, so its drv/snetcfg.exe is the script.
        Environment.CurrentDirectory = dir;
        try
        {
            TestRun.CaptureConsole(() => Call("InstallLWF"));
        }
        finally
        {
            Environment.CurrentDirectory = old;
        }
        // The first call fails, so the install is retried with -m nbdrv.inf added.
        Assert.Equal(new[] { "-v -l nbdrv.inf -c s -i nt_nbdrv", "-v -l nbdrv.inf -m nbdrv.inf -c s -i nt_nbdrv" }, File.ReadAllLines(log));
        Directory.Delete(dir, true);
    }
}
