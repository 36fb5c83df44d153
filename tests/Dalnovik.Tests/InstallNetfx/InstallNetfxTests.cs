/*
 * Runs Dalnovik.InstallNetfx.exe as a child process with a temporary folder placed first on PATH,
 * so a shell script named ocsetup.exe in that folder is found before anything else. The script
 * records its arguments and exits with 3, which shows that the program passes NetFx3 /quiet and
 * returns ocsetup's exit code; with no ocsetup present, the program returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalnovik.Tests.InstallNetfx
{
    /// <summary>Dalnovik.InstallNetfx.exe run as a program; on Mono it finds ocsetup.exe through PATH.</summary>
    public class InstallNetfxTests
    {
        private static int RunInstallNetfx(string ocsetupFolder)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalnovik.InstallNetfx.exe");
            var info = new ProcessStartInfo(exe) { UseShellExecute = false };
            info.EnvironmentVariables["PATH"] = ocsetupFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ReturnsTheExitCodeOfOcsetupRunWithNetFx3()
        {
            using (var folder = new TestFolder())
            {
                var ocsetup = folder.File("ocsetup.exe");
                File.WriteAllText(ocsetup, "#!/bin/sh\necho \"$*\" > \"" + folder.File("args") + "\"\nexit 3\n");
                // The script needs its execute bit before the program can start it.
                Process.Start("chmod", "+x \"" + ocsetup + "\"").WaitForExit();

                Assert.Equal(3, RunInstallNetfx(folder.Path));
                Assert.Equal("NetFx3 /quiet", File.ReadAllText(folder.File("args")).Trim());
            }
        }

        [Fact]
        public void ReturnsOneWhenOcsetupIsMissing()
        {
            using (var folder = new TestFolder())
                Assert.Equal(1, RunInstallNetfx(folder.Path));
        }
    }
}
