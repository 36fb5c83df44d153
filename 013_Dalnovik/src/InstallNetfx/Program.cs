using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Dalnovik.InstallNetfx {
    internal class Program {
        /// <summary>
        /// Exit code is ocsetup's own result when it runs; any exception while starting or waiting
        /// yields 1 instead.
        /// </summary>
        private	static int Main() {
            Debug.WriteLine("+Dalnovik.InstallNetfx");

            // determine where the OCSetup.exe for this system is located
            var system	= Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The System folder is resolved at run time rather than hard-coded, so a non-default
            // Windows directory still finds the tool.
            var ocsetup	= Path.Combine(system, "ocsetup.exe");

            // setup the command line for the OCSetup.exe operation
            var info	= new ProcessStartInfo(ocsetup)	{
                CreateNoWindow					= true,
                UseShellExecute					= false,
                ErrorDialog						= false,
                WindowStyle						= ProcessWindowStyle.Hidden,

                // install the entire v3.0 and v3.5 set of frameworks non-interactively
                Arguments						= @"NetFx3 /quiet"
            };

            // try to invoke OCSetup.exe, returning its exit code unmodified
            try {
                // Shell execute is off so the hidden, windowless settings apply; a missing
                // executable throws here and lands in the catch.
                using (var process = Process.Start(info)) {
                    Debug.WriteLine("Dalnovik.InstallNetfx running ocsetup");
                    // Blocks until the feature install finishes, so the caller sees the final
                    // outcome.
                    process.WaitForExit();
                    var result = process.ExitCode;
                    Debug.WriteLine("Dalnovik.InstallNetfx ocsetup completed: " + result);
                    return result;
                }
            } catch (Exception ex) {
                Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "Dalnovik.InstallNetfx failure: {0}", ex.ToString()));
                Debug.WriteLine("-Dalnovik.InstallNetfx returning -1");
                return 1;
            }
        }
    }
}
