/*
 * Runs installer steps named on the command line, one argument at a time and in the order given.
 * Main turns each keyword into a step: driver, service, registry autorun, password, toolbar
 * registration, or showing and hiding the deskband. Any other argument goes to ProcessArgument,
 * which reads name:value or name=value settings. Three static fields are shared by all steps.
 * _setup decides whether errors and questions use the window or the console. _bContinue stops the
 * loop and the wait loops when the user exits the window. _setupWindow is the window itself.
 * External programs run through Run, which waits on a worker thread while the caller pumps window
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using SeriousBit.NetBalancer.DeskBand.Utils;

/// <summary>
/// Process entry point. All state is static and lives for one run of the argument list.
/// </summary>
internal static class CommandLineHost
{
    #region Windows API
    /// <summary>
    /// IntPtr.Zero is passed as the class name, so RestartExplorer matches a top-level window by
    /// its title alone.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(IntPtr sClassName, string sAppName);
    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
    /// <summary>
    /// Main calls this only when the OS major version is 6 or higher.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Sent by RestartExplorer with wParam 1 and lParam 0.
    /// </summary>
    private const int WM_COMMAND = 0x0111;
    #endregion

    #region Constants
    private const string NET_BALANCER_SERVICE_EXE = "SeriousBit.NetBalancer.Service.exe";
    private const string NET_BALANCER_SERVICE_NAME = "SeriousBit.NetBalancer";
    #endregion

    #region Private members
    /// <summary>
    /// Becomes true only when the show_progress argument is handled. ShowError, SetPassword and
    /// RemovePassword show message boxes only when it is true, so steps placed before show_progress
    /// report to the console and ask nothing.
    /// </summary>
    private static bool _setup;
    /// <summary>
    /// Cleared by the window's UserExit event. Main returns 1 before the next argument, and
    /// RunExecutable stops waiting for its worker thread.
    /// </summary>
    private static bool _bContinue = true;
    /// <summary>
    /// Created and disposed by the using block in Main. SetProgressText and SetProgress check it
    /// for null and for visibility before touching it.
    /// </summary>
    private static MainForm _setupWindow;
    #endregion

    private static int Main(string[] args)
    {
        try
        {
            if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var location = Assembly.GetExecutingAssembly().Location;

            // The deskband DLL is expected in the same folder as this executable. Only the regband
            // and unregband steps use it.
            var fileLocation = Path.GetDirectoryName(location) + "\\SeriousBit.NetBalancer.DeskBand.dll";

            // Provides GAC install and removal and assembly registration for the toolbar steps.
            var publisher = new System.EnterpriseServices.Internal.Publish();

            // Uses HasArgument, which matches by case-sensitive substring. Any argument containing
            // /UPDATE therefore makes the removal and autorun steps below do nothing.
            var update         = HasArgument(args, "/UPDATE");

            Console.WriteLine("NetHelper " + String.Join(" ", args));

            using (_setupWindow = new MainForm())
            {
                _setupWindow.UserExit += delegate { _bContinue = false; };

                int currentArg = 0;

                // Progress is set before each step runs and uses integer division. With 3
                // arguments the values are 33, 66 and 100.
                foreach (var arg in args)
                {
                    // Returns 1 after the user exits and skips the final "Done." text.
                    if (!_bContinue) return 1;

                    currentArg++;

                    SetProgress(currentArg * 100 / args.Length);

                    try
                    {
                        // Lowercasing makes the keywords case-insensitive. Settings in the default
                        // branch still read their values from the original args, so values keep
                        // their case.
                        string param = arg.ToLower();

                        switch (param)
                        {
                            case "show_progress":
                                _setup = true;
                                _setupWindow.Show();
                                break;
                            case "uninstall_drv":
                                SetProgressText("Cleaning up...");
                                // Exit codes 0 and 1 are both accepted. The stage number is only a
                                // label in any error message.
                                if (!update) Run(@"drv/snetcfg.exe", "-v -u nt_nbdrv", 0, 0, 1);
                                break;
                            case "install_openvpn":
                                SetProgressText("Installing TAP...");
                                Run(@"drv/CertMgr.exe", "-add openvpn.cer -c -s -r localMachine TrustedPublisher", 0, 0, 1);
                                break;
                            case "remove_pwd":
                                if (!update) RemovePassword();
                                break;
                            case "set_pwd":
                                SetPassword();
                                break;
                            case "uninstall_service":
                                SetProgressText("Uninstalling service...");
                                RunExecutable(UninstallService);
                                break;
                            case "install_drv":
                                SetProgressText("Installing LWF...");
                                InstallLWF();
                                break;
                            case "remove_autorun":
                                if (!update) RemoveAutorun();
                                break;
                            case "set_tray_autorun":
                                // Writes a per-user Run value pointing at the tray executable in
                                // this program's folder. The value is overwritten if it already
                                // exists.
                                if (!update)
                                {
                                    var path =
                                        Path.GetDirectoryName(Application.ExecutablePath) +
                                        "\\SeriousBit.NetBalancer.Tray.exe";

                                    using var rk =
                                        Registry.CurrentUser.CreateSubKey(
                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");

                                    rk.SetValue("NetBalancer", path);
                                }
                                break;
                            case "remove_tray_autorun":
                                if (!update)
                                {
                                    // Same removal as RemoveAutorun, except that a failure here
                                    // reaches the per-argument catch instead of being swallowed.
                                    using var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                                    if (rk.GetValue("NetBalancer") != null)
                                    {
                                        rk.DeleteValue("NetBalancer");
                                    }
                                }
                                break;
                            case "install_service":
                                SetProgressText("Installing service...");
                                RunExecutable(InstallService);
                                break;
                            case "start_service":
                                SetProgressText("Starting service...");
                                // Only exit code 0 is accepted. Any other code makes RunProcess
                                // throw, and the per-argument catch reports it.
                                Run("nbcmd.exe", " ass", 1, 0);
                                break;
                            case "stop_execs":
                                SetProgressText("Stopping executables...");
                                // Asks the command tool first. TerminateProcesses then kills any
                                // matching process still running.
                                Run("nbcmd.exe", "asp", 1, 0);
                                RunExecutable(TerminateProcesses);
                                break;
                            case "regdesk":
                            case "regband":
                                SetProgressText("Registering toolbar...");
                                // The assembly is put in the GAC and then registered. Both
                                // spellings of the keyword do the same thing.
                                publisher.GacInstall(fileLocation);
                                publisher.RegisterAssembly(fileLocation);
                                break;
                            case "unregdesk":
                            case "unregband":
                                UninstallBandObject(publisher, fileLocation);
                                break;
                            case "showdesk":
                            case "showband":
                                ShowBandObject();
                                break;
                            case "hidedesk":
                            case "hideband":
                                HideBandObject();
                                break;
                            case "reglocation":
                                // Stores the folder of the entry assembly.
                                SettingsStore.SetAbsValue("ProgramLocation", Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName);
                                break;
                            case "report":
                                Run("nbcmd.exe", "ar \"\" \"\" \"Uninstall autoreport\" false", 1, 0);
                                break;
                            default:
                                //starts with setting, e.g /pwd=""
                                ProcessArgument(args, arg);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing step is reported and the loop moves on to the next argument.
                        // Main can still return 0.
                        ShowError(ex);
                    }
                }

                SetProgressText("Done.");
            }
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-argument try, such as creating the window.
            // The exit code is then 1.
            ShowError(ex);
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Hides the band before removing it from the GAC and unregistering it. Failures are only
    /// logged, so an unregband step never reaches Main's error handling.
    /// </summary>
    private static void UninstallBandObject(System.EnterpriseServices.Internal.Publish publisher, string fileLocation)
    {
        try
        {
            SetProgressText("Unregistering toolbar...");
            HideBandObject();
            publisher.GacRemove(fileLocation);
            publisher.UnRegisterAssembly(fileLocation);
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }

    private static bool HasArgument(IEnumerable<string> args, string value)
    {
        // Substring match: "/UPDATE" also matches an argument like "/UPDATE=1". The match is
        // case-sensitive.
        return args.Any(a => a.Contains(value));
    }

    #region Driver Methods

    /// <summary>
    /// Installs the driver only when the loaded NBDRV module's version differs from drv/nbdrv.sys,
    /// or when the module is not loaded. One failed attempt is retried once from the catch block.
    /// </summary>
    private static void InstallLWF()
    {
        try
        {
            IntPtr handle = ModuleHandleHelper.FindModuleHandle("NBDRV");

            if (handle.ToInt64() > 0)
            {
                string loadedVersion = Int2Ver(ModuleHandleHelper.GetModuleVersion(handle));

                string fileVersion = FileVersionInfo.GetVersionInfo("drv/nbdrv.sys").FileVersion;

                if (fileVersion.Substring(0, fileVersion.Length - 2) == loadedVersion) return;
            }

            // Clears cached copies of the driver's INF files before installing.
            DeleteDriverCache();

            // Only exit code 0 counts as success. Any other code throws and sends control to the
            // retry below.
            Run(@"drv/snetcfg.exe",
                Environment.OSVersion.Version.Major < 6
                    ? "-v -l nbdrv.inf -m nbdrv_m.inf -c s -i nt_nbdrv"
                    : "-v -l nbdrv.inf -c s -i nt_nbdrv", 1, 0);

            SetProgressText("Turning on DS...");

            // The signing tool runs only on OS major versions below 6.
            if (Environment.OSVersion.Version.Major < 6)
                Run(@"drv/DriverSigning.exe", "/on", 1, 0);
        }
        catch (Exception ex)
        {
            // The retry cleans the cache again. On major version 6 and above it adds "-m
            // nbdrv.inf", unlike the first attempt. If the retry fails, the exception goes to
            // Main's per-argument catch.
            ShowError(ex);

            DeleteDriverCache();

            SetProgressText("Retrying to install filters...");

            Run(@"drv/snetcfg.exe",
                Environment.OSVersion.Version.Major < 6
                    ? "-v -l nbdrv.inf -m nbdrv_m.inf -c s -i nt_nbdrv"
                    : "-v -l nbdrv.inf -m nbdrv.inf -c s -i nt_nbdrv", 1, 0);
        }
    }

    /// <summary>
    /// Scans the INF folder beside the system directory for oem*.inf files whose text contains
    /// "nbdrv". Each match is removed with pnputil, then the INF, PNF and CAT files are deleted if
    /// still present. Any exception, including a pnputil exit code other than 0, is only printed
    /// and ends the scan of the remaining files.
    /// </summary>
    private static void DeleteDriverCache()
    {
        try
        {
            foreach (string file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\..\\INF", "oem*.inf"))
            {
                if (!File.ReadAllText(file).Contains("nbdrv")) continue;

                string infName = new FileInfo(file).Name;

                string systemDirectory = Environment.SystemDirectory;

                SetProgressText("Deleting NetBalancer driver files cache");

                Run(systemDirectory + "\\pnputil.exe", "-d " + infName, 1, 0);

                // The four-character extension is cut off and replaced. For example, oem12.inf
                // gives oem12.PNF and oem12.cat.
                string pnfFile = file.Substring(0, file.Length - 4) + ".PNF";
                string catFile = file.Substring(0, file.Length - 4) + ".cat";

                if (File.Exists(file))
                {
                    SetProgressText("Deleting NetBalancer INF files");
                    File.Delete(file);
                }

                if (File.Exists(pnfFile))
                {
                    SetProgressText("Deleting NetBalancer PNF files");
                    File.Delete(pnfFile);
                }

                if (File.Exists(catFile))
                {
                    SetProgressText("Deleting NetBalancer CAT files");
                    File.Delete(catFile);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// Kills every process whose name contains the service name, compared case-insensitively. Each
    /// kill has its own catch, so a process that cannot be opened or killed does not stop the rest.
    /// </summary>
    private static void TerminateProcesses()
    {
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (process.ProcessName.ToLower().Contains(NET_BALANCER_SERVICE_NAME.ToLower()))
                    process.Kill();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    #endregion

    #region Argument Processing

    /// <summary>
    /// The first matching prefix wins. Values come from GetValue over the whole argument list, so
    /// the first occurrence of a name anywhere is used, not necessarily this argument. Companion
    /// names such as /priorities_file_interval= do not match here, because StartsWith needs ":" or
    /// "=" right after the name, so they are only read as extra values.
    /// </summary>
    private static void ProcessArgument(string[] args, string arg)
    {
        arg = arg.ToLower();

        if (StartsWith(arg, "/pwd"))
        {
            SetPassword(GetValue(args, "/pwd"));
            return;
        }
        if (StartsWith(arg, "/priorities_file"))
        {
            SetPrioritiesFile(GetValue(args, "/priorities_file"), GetValue(args, "/priorities_file_interval"));
            return;
        }
        if (StartsWith(arg, "/serial"))
        {
            string serial = GetValue(args, "/serial");
            string userName = GetValue(args, "/user_name");

            // If /user_name is absent, userName is null when it is passed to the generator and
            // stored.
            string code = RegistrationCodeGenerator.Generate(userName, serial, MachineIdentity.GetHardDriveId(), MachineIdentity.GetBiosSerial());

            SettingsStore.SetAbsValue("UserName", userName);

            SettingsStore.SetAbsValue("RegistrationCode", code);

            return;
        }
        if (StartsWith(arg, "/user_name"))
        {
            string userName = GetValue(args, "/user_name");

            SettingsStore.SetAbsValue("UserName", userName);

            return;
        }
        if (StartsWith(arg, "/rules_file"))
        {
            SetRulesFile(GetValue(args, "/rules_file"), GetValue(args, "/rules_file_interval"));
        }
    }

    /// <summary>
    /// Requires a separator right after the name, so "/pwd" matches "/pwd=x" but not "/pwdx".
    /// Callers pass an already lowercased argument and lowercase names.
    /// </summary>
    private static bool StartsWith(string arg, string value)
    {
        return arg.StartsWith(value + ":") || arg.StartsWith(value + "=");
    }

    /// <summary>
    /// The file path and the use flag are always stored, even when the value is null. The interval
    /// is stored only if it parses as an integer, so "abc" leaves any earlier interval in place.
    /// </summary>
    private static void SetPrioritiesFile(string value, string interval)
    {
        SettingsStore.SetAbsValue("GlobalPriorityFile", value);
        SettingsStore.SetAbsValue("UseGlobalPriorityFile", true);
        int intval;
        if (!string.IsNullOrEmpty(interval) && Int32.TryParse(interval, out intval))
        {
            SettingsStore.SetAbsValue("GlobalPriorityFileInterval", intval);
        }
    }

    /// <summary>
    /// Same pattern as SetPrioritiesFile, applied to the rules file settings.
    /// </summary>
    private static void SetRulesFile(string value, string interval)
    {
        SettingsStore.SetAbsValue("UseGlobalRulesFile", true);
        SettingsStore.SetAbsValue("GlobalRulesFile", value);
        int intval;
        if (!string.IsNullOrEmpty(interval) && Int32.TryParse(interval, out intval))
        {
            SettingsStore.SetAbsValue("GlobalRulesFileInterval", intval);
        }
    }

    /// <summary>
    /// Any failure, including opening the key, is swallowed.
    /// </summary>
    private static void RemoveAutorun()
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            if (rk.GetValue("NetBalancer") != null)
            {
                rk.DeleteValue("NetBalancer");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing if a password already exists. With the setup window shown, the user is asked
    /// first. Without it, the prompt opens directly. A null prompt result stores nothing.
    /// </summary>
    private static void SetPassword()
    {
        if (PasswordStore.HasPassword()) return;

        if (_setup &&
            MessageBox.Show(_setupWindow,
                            "Would you like to set a password for NetBalancer?" + "\r\n" +
                            "You can set it later from Menu>Settings>Security.",
                            "Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        var result = new PasswordPrompt().Show();

        if (result != null)
        {
            try
            {
                PasswordStore.SetSuperUserPassword(result);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
    }

    /// <summary>
    /// A null or empty value removes the password. For example, /pwd="" gives an empty string after
    /// GetValue strips the quotes. Failures in either branch are silently ignored.
    /// </summary>
    private static void SetPassword(string password)
    {
        if (!String.IsNullOrEmpty(password))
        {
            try
            {
                PasswordStore.SetSuperUserPassword(password);
            }
            catch
            {
            }
        }
        else
        {
            try
            {
                PasswordStore.RemoveSuperUserPassword();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Without the setup window, an existing password is removed without asking. With the window,
    /// it is removed only if the user answers Yes.
    /// </summary>
    private static void RemovePassword()
    {
        try
        {
            if (!PasswordStore.HasPassword()) return;

            if (!_setup ||
                MessageBox.Show(_setupWindow, "NetBalancer is password protected. Remove password?", "Question",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                PasswordStore.RemoveSuperUserPassword();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches name: or name= case-insensitively and returns the rest of that argument with its
    /// case kept. For example, /serial="AB 12" gives AB 12. /serial= gives an empty string, and a
    /// missing name gives null.
    /// </summary>
    private static string GetValue(IEnumerable<string> args, string name)
    {
        using (var enumerator = args.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                string currentArg = enumerator.Current;
                if (currentArg.ToLower().StartsWith(name.ToLower() + ":") ||
                    currentArg.ToLower().StartsWith(name.ToLower() + "="))
                {
                    string value = currentArg.Substring(name.Length + 1, currentArg.Length - name.Length - 1);

                    // Quotes are stripped only when both ends have one and the value is longer
                    // than one character. A single " stays as it is.
                    if (value.Length > 1 && value[0] == '\"' && value[value.Length - 1] == '\"')
                        value = value.Substring(1, value.Length - 2);

                    return value;
                }
            }
        }

        return null;
    }
    #endregion

    #region Helper Methods

    /// <summary>
    /// noErrorCodes lists the exit codes that count as success. An empty list means the exit code
    /// is not checked. For example, Run(x, y, 1, 0) accepts only 0.
    /// </summary>
    private static string Run(string exeFileName, string arguments, int stage, params int[] noErrorCodes)
    {
        string result = null;

        Exception error = null;

        // RunProcess runs on a worker thread so the setup window stays responsive; its failure is
        // thrown again here, on the caller's thread. If the user cancels, RunExecutable returns
        // early and result may still be null.
        RunExecutable(delegate
        {
            try
            {
                result = RunProcess(exeFileName, arguments, stage, noErrorCodes);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });

        // The failure is raised on the caller's thread, so Main's per-argument catch or
        // InstallLWF's retry sees it.
        if (error != null) throw error;

        return result;
    }

    /// <summary>
    /// Starts the program hidden with its output redirected, waits for it to exit, and checks the
    /// exit code against noErrorCodes. Returns the output text.
    /// </summary>
    private static string RunProcess(string exeFileName, string arguments, int stage, params int[] noErrorCodes)
    {
        try
        {
            var info = new ProcessStartInfo(exeFileName, arguments);

            info.CreateNoWindow = true;

            info.ErrorDialog = true;

            info.UseShellExecute = false;

            info.RedirectStandardOutput = true;

            // Relative programs resolve against the current directory. For "drv/snetcfg.exe", the
            // drv folder becomes the working directory, so its relative .inf and .cer arguments
            // are found there.
            info.WorkingDirectory = Directory.GetParent(exeFileName).FullName;

            if (Environment.OSVersion.Version.Major >= 6)
                info.Verb = "runas";

            using Process proc = Process.Start(info);

            string output = "";
            // ReadToEnd returns only when the child closes its output, normally at exit. All
            // output is therefore captured before the exit code is checked.
            using (StreamReader readerOutput = proc.StandardOutput)
            {
                output += readerOutput.ReadToEnd();
                Console.WriteLine(output);
            }

            bool isExited = false;

            // Polls every 100 ms until the process has exited.
            while (!isExited)
            {
                proc.WaitForExit(100);

                isExited = proc.HasExited;

                Application.DoEvents();
            }

            // With no accepted codes given, any exit code is treated as success.
            if (noErrorCodes.Length > 0)
            {
                bool noError = noErrorCodes.Any(x => (x == proc.ExitCode));

                // This output code triggers one retry after raising MaxNumFilters to 14, and the
                // retry's result or exception is the caller's.
                if (!noError && output.ToUpperInvariant().Contains("0X8004A029"))
                {
                    var rk = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Network");

                    // Once MaxNumFilters is 14 there is nothing left to raise, so a code that comes
                    // back on the retry is an error like any other.
                    if (rk != null && !Equals(rk.GetValue("MaxNumFilters"), 14))
                    {
                        rk.SetValue("MaxNumFilters", 14);

                        return RunProcess(exeFileName, arguments, stage, noErrorCodes);
                    }
                }

                if (!noError)
                {
                    // The message carries the exit code, the captured output and the caller's
                    // stage number, which is only a label and is never compared with the real
                    // code.
                    throw new Exception(string.Format("Exit code at stage {3}: {0}{1}{2}", proc.ExitCode, Environment.NewLine, output, stage));
                }
            }

            return output;
        }
        catch (Exception)
        {
            // The caller shows the error: the step fails, or InstallLWF retries.
            throw;

        }
    }

    /// <summary>
    /// Creates system restore point.
    /// </summary>
    private static void CreateSystemRestorePoint()
    {
        try
        {
            if (Environment.MachineName.ToLower() == "buildhost.example") return;

            object objShellApp;
            string res;
            try
            {
                objShellApp = Interaction.GetObject("WinMgmts:/root/default:SystemRestore");
                if (objShellApp == null)
                {
                    //No System restore is disabled.
                    return;
                }

                res = Conversions.ToString(NewLateBinding.LateGet(objShellApp,
                    null, "CreateRestorePoint", new object[] { "System Restore Point created by NetBalancer Setup", 0, 100 }, null, null, null));
            }
            catch (Exception ex)
            {
                throw new Exception("Error on creating system restore point: " + ex);
            }

            if (res != "0")
            {
                throw new Exception(
                    "Restore Point wasn't created. It seems that System Restore is disabled on your computer");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
    #endregion

    #region Service Methods

    /// <summary>
    /// Runs the managed installer on the service executable in this program's folder. Errors are
    /// shown but not rethrown, so Main continues with the next argument.
    /// </summary>
    private static void InstallService()
    {
        try
        {
            ManagedInstallerClass.InstallHelper(new[]
                                                {
                                                    GetExePath(NET_BALANCER_SERVICE_EXE)
                                                });
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Starts the delegate on a new thread, then pumps window messages every 10 ms until it ends or
    /// the user exits. After a user exit it returns while the thread, which is not marked
    /// background, keeps running.
    /// </summary>
    private static void RunExecutable(ThreadStart threadStart)
    {
        var thread = new Thread(threadStart);

        thread.Start();

        while (thread.IsAlive && _bContinue)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Returns null when the assembly location has no directory part.
    /// </summary>
    private static string GetExePath(string exe)
    {
        var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        if (path == null) return null;

        return Path.Combine(path, exe);
    }

    /// <summary>
    /// Same call as InstallService with the "/u" flag for uninstall. Errors are shown and Main
    /// continues.
    /// </summary>
    private static void UninstallService()
    {
        try
        {
            ManagedInstallerClass.InstallHelper(new[]
                                                {
                                                    "/u"
                                                    ,
                                                    GetExePath(NET_BALANCER_SERVICE_EXE)
                                                });
        }
        catch (Exception err)
        {
            ShowError(err);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// In console mode the whole exception is printed. In window mode only its Message is shown.
    /// </summary>
    private static void ShowError(Exception err)
    {
        if (!_setup)
        {
            Console.WriteLine(err);
        }
        else
        {
            MessageBox.Show(_setupWindow,
                            err.Message, "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Always writes to the console. When called off the window's thread, it calls itself again
    /// through Invoke. The status text changes only while the window is visible.
    /// </summary>
    private static void SetProgressText(string text)
    {
        Console.WriteLine(text);

        if (_setupWindow != null)
        {
            if (_setupWindow.InvokeRequired)
            {
                _setupWindow.Invoke(new MethodInvoker(() => SetProgressText(text)));
            }
            else if (_setupWindow.Visible)
            {
                _setupWindow.StatusText = text;
            }
        }
    }

    /// <summary>
    /// Has no effect when there is no window or it is hidden, which is the case before
    /// show_progress.
    /// </summary>
    private static void SetProgress(int progress)
    {
        if (_setupWindow != null && _setupWindow.Visible)
        {
            _setupWindow.Progress = progress;
        }
    }

    /// <summary>
    /// Used only by InstallLWF to build a "major.minor.build" string from the loaded module's
    /// packed version. The least significant byte and the low nibble of the major-version byte are
    /// dropped.
    /// </summary>
    private static string Int2Ver(uint input)
    {
        var bytes = BitConverter.GetBytes(input);

        Array.Reverse(bytes);

        // The bytes are reversed so bytes[0] is the most significant. The major version is the
        // high nibble of bytes[2], e.g. 0x0102_2000 gives "2.1.2".
        bytes[2] = (byte)(bytes[2] >> 4);

        return string.Format("{0}.{1}.{2}", bytes[2], bytes[0], bytes[1]);
    }
    #endregion

    #region DeskBand

    /// <summary>
    /// Acts only when the band is registered and not shown. It starts the window watcher, asks the
    /// shell object to show the band, then waits 5 seconds. Errors are logged, not shown.
    /// </summary>
    private static void ShowBandObject()
    {
        if (BandObjectIsRegistered() && !BandObjectIsVisible())
        {
            RestartExplorer("NetBalancer");

            ITrayDeskband shell = null;
            // Same CLSID as the registry key checked by BandObjectIsRegistered.
            Guid CLSID_NetBalancerBand = new Guid("776C70C9-8C1B-4B50-AF4A-D2D21D712380");
            Type shellType = Type.GetTypeFromCLSID(new Guid("E6442437-6C68-4f52-94DD-2CFED267EFB9"));

            try
            {
                shell = (ITrayDeskband)Activator.CreateInstance(shellType);

                int res = shell.ShowDeskBand(ref CLSID_NetBalancerBand);

                shell.DeskBandRegistrationChanged();

                // The result is checked after DeskBandRegistrationChanged, so the notification is
                // sent even when showing fails.
                if (res != 0) throw new Exception("Error while trying to show deskband: " + res);

                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
            finally
            {
                //Release our com object
                if (shell != null && Marshal.IsComObject(shell))
                {
                    Marshal.ReleaseComObject(shell);
                }
            }
        }
    }

    /// <summary>
    /// Mirror of ShowBandObject, but with no window watcher or wait, and errors go through
    /// ShowError.
    /// </summary>
    private static void HideBandObject()
    {
        if (BandObjectIsRegistered() && BandObjectIsVisible())
        {
            ITrayDeskband shell = null;
            Guid CLSID_NetBalancerBand = new Guid("776C70C9-8C1B-4B50-AF4A-D2D21D712380");
            Type shellType = Type.GetTypeFromCLSID(new Guid("E6442437-6C68-4f52-94DD-2CFED267EFB9"));

            try
            {
                shell = (ITrayDeskband)Activator.CreateInstance(shellType);

                int res = shell.HideDeskBand(ref CLSID_NetBalancerBand);

                shell.DeskBandRegistrationChanged();

                if (res != 0) throw new Exception("Error while trying to hide deskband: " + res);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                //Release our com object
                if (shell != null && Marshal.IsComObject(shell))
                {
                    Marshal.ReleaseComObject(shell);
                }
            }
        }
    }

    /// <summary>
    /// Returns false only when IsDeskBandShown gives a nonzero result. Any exception, such as
    /// failing to create the COM object, is logged and the method returns true. ShowBandObject then
    /// skips, and HideBandObject tries to hide.
    /// </summary>
    private static bool BandObjectIsVisible()
    {
        ITrayDeskband shell = null;
        Guid CLSID_NetBalancerBand = new Guid("776C70C9-8C1B-4B50-AF4A-D2D21D712380");
        Type shellType = Type.GetTypeFromCLSID(new Guid("E6442437-6C68-4f52-94DD-2CFED267EFB9"));

        try
        {
            shell = (ITrayDeskband)Activator.CreateInstance(shellType);

            int res = shell.IsDeskBandShown(ref CLSID_NetBalancerBand);

            if (res != 0) return false;
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
        finally
        {
            //Release our com object
            if (shell != null && Marshal.IsComObject(shell))
            {
                Marshal.ReleaseComObject(shell);
            }
        }

        return true;
    }

    /// <summary>
    /// True only when the CLSID key exists under HKEY_CLASSES_ROOT. A failure to open it is logged
    /// and counts as false.
    /// </summary>
    private static bool BandObjectIsRegistered()
    {
        try
        {
            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(@"CLSID\{776C70C9-8C1B-4B50-AF4A-D2D21D712380}"))
            {
                if (rk != null) return true;
            }
        }
        catch (Exception ex)
        {
            ex.LogException();
        }

        return false;
    }
    #endregion

    /// <summary>
    /// Returns at once. A background thread looks for a top-level window with the given title for
    /// up to 5 seconds, checking every 100 ms. When found, it sends WM_COMMAND with wParam 1 once.
    /// Being a background thread, it does not keep the process alive.
    /// </summary>
    private static void RestartExplorer(string windowName)
    {
        Thread thr = new Thread(delegate()
        {
            DateTime dt = DateTime.Now;

            while ((DateTime.Now - dt).TotalSeconds <= 5)
            {
                IntPtr hShell = FindWindow(IntPtr.Zero, windowName);

                // A zero handle means no window with that title exists yet.
                if (hShell.ToInt32() != 0)
                {
                    SendMessage(hShell, WM_COMMAND, 1, 0);

                    return;
                }

                Thread.Sleep(100);
            }
        });

        thr.IsBackground = true;

        thr.Start();
    }
}
