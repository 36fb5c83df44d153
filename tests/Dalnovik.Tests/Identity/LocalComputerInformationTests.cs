/*
 * Writes a test-only version key with service pack 1 under the NDP setup key, then checks that
 * IsDotNetFrameworkInstalled accepts that service pack or an empty one, refuses a higher one, and
 * treats a version with no key as not installed.
 */
using Dalnovik.Identity;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Identity
{
    public class LocalComputerInformationTests
    {
        [Fact]
        public void DotNetFrameworkCountsAsInstalledFromItsServicePackOn()
        {
            const string version = "v9.9-LocalComputerInformationTests";
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\NET Framework Setup\NDP\" + version))
            {
                key.SetValue("SP", 1, RegistryValueKind.DWord);
            }

            Assert.True(LocalComputerInformation.IsDotNetFrameworkInstalled(version, "1"));
            Assert.True(LocalComputerInformation.IsDotNetFrameworkInstalled(version, ""));
            Assert.False(LocalComputerInformation.IsDotNetFrameworkInstalled(version, "2"));
            Assert.False(LocalComputerInformation.IsDotNetFrameworkInstalled("v9.9-missing", ""));
        }
    }
}
