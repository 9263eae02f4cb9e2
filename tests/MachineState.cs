/*
 * Wraps the whole xunit run so that the settings and Mono registry folders the tests change come
 * back as they were. The assembly attribute makes xunit build MachineState as the test framework.
 * Its executor creates a Runner for the run, which snapshots each existing folder in Folders into
 * a fresh temp folder before any test starts. Once all tests are done, it replaces each live
 * folder with its snapshot. Snapshots are named by their index in Folders, so both phases must
 * walk the same array in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("MachineState", "Tests")]

/// <summary>
/// Runs the tests as xunit does, and around the whole run keeps the machine state that they write:
/// the shared settings folder (settings file and traffic database) and Mono's registry (the user's,
/// with the Run key, under ~/.mono, and the machine's). Each folder is put back as it was before
/// the run, or removed if it was absent.
/// </summary>
public class MachineState : XunitTestFramework
{
    /// <summary>
    /// Built once when the type loads, from SettingsStore.FilePath and the user profile. Entry i
    /// here is saved as folder i under Runner.copy.
    /// </summary>
    private static readonly string[] Folders =
    {
        Path.GetDirectoryName(SettingsStore.FilePath),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono"),
        "/etc/mono/registry",
    };

    public MachineState(IMessageSink messageSink) : base(messageSink)
    {
    }

    protected override ITestFrameworkExecutor CreateExecutor(AssemblyName assemblyName)
    {
        return new Executor(assemblyName, SourceInformationProvider, DiagnosticMessageSink);
    }

    private class Executor : XunitTestFrameworkExecutor
    {
        public Executor(AssemblyName assemblyName, ISourceInformationProvider sourceInformationProvider, IMessageSink diagnosticMessageSink)
            : base(assemblyName, sourceInformationProvider, diagnosticMessageSink)
        {
        }

        protected override async void RunTestCases(IEnumerable<IXunitTestCase> testCases, IMessageSink executionMessageSink, ITestFrameworkExecutionOptions executionOptions)
        {
            using (var runner = new Runner(TestAssembly, testCases, DiagnosticMessageSink, executionMessageSink, executionOptions))
            {
                await runner.RunAsync();
            }
        }
    }

    private class Runner : XunitTestAssemblyRunner
    {
        /// <summary>
        /// A GUID without dashes under the temp path, so each run gets its own snapshot folder.
        /// </summary>
        private readonly string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public Runner(ITestAssembly testAssembly, IEnumerable<IXunitTestCase> testCases, IMessageSink diagnosticMessageSink, IMessageSink executionMessageSink, ITestFrameworkExecutionOptions executionOptions)
            : base(testAssembly, testCases, diagnosticMessageSink, executionMessageSink, executionOptions)
        {
        }

        protected override Task AfterTestAssemblyStartingAsync()
        {
            Directory.CreateDirectory(copy);
            for (var i = 0; i < Folders.Length; i++)
            {
                // A folder that is absent at start gets no snapshot, and at the end that absence
                // makes the restore step only delete it.
                if (Directory.Exists(Folders[i]))
                {
                    Copy(Folders[i], Path.Combine(copy, i.ToString()));
                }
            }
            return base.AfterTestAssemblyStartingAsync();
        }

        protected override Task BeforeTestAssemblyFinishedAsync()
        {
            for (var i = 0; i < Folders.Length; i++)
            {
                var saved = Path.Combine(copy, i.ToString());
                // Removed first, because cp -a into an existing folder would nest the copy inside
                // it and keep any files the tests added.
                StandIns.Run("rm", "-rf \"" + Folders[i] + "\"");
                if (Directory.Exists(saved))
                {
                    Copy(saved, Folders[i]);
                }
            }
            // The snapshot folder itself is deleted once every folder is back.
            StandIns.Run("rm", "-rf \"" + copy + "\"");
            return base.BeforeTestAssemblyFinishedAsync();
        }

        private static void Copy(string from, string to)
        {
            // cp -a copies recursively and keeps modes and timestamps, so restored files match the
            // ones saved.
            StandIns.Run("cp", "-a \"" + from + "\" \"" + to + "\"");
        }
    }
}
