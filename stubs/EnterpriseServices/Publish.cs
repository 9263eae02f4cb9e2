// Stand-in for System.EnterpriseServices.Internal.Publish (the GAC and COM publisher), whose
// constructor Mono does not implement. The GAC steps hand on to Mono's gacutil; COM registration
// has no counterpart here, so it only reports what it was asked.
using System;
using System.Diagnostics;
using System.IO;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string assemblyPath)
        {
            Gacutil("-i \"" + assemblyPath + "\"");
        }

        public void GacRemove(string assemblyPath)
        {
            Gacutil("-u " + Path.GetFileNameWithoutExtension(assemblyPath));
        }

        public void RegisterAssembly(string assemblyPath)
        {
            Console.WriteLine("COM registration of {0}: no COM here.", assemblyPath);
        }

        public void UnRegisterAssembly(string assemblyPath)
        {
            Console.WriteLine("COM unregistration of {0}: no COM here.", assemblyPath);
        }

        private static void Gacutil(string arguments)
        {
            var psi = new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Console.Write(output);
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("gacutil " + arguments + ": " + output.Trim());
                }
            }
        }
    }
}
