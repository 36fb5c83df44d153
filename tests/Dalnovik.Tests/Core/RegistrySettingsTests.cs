/*
 * Writes values under local machine test keys through RegistrySettings and reads them back. It
 * covers each redirection mode, the overloads that take a bool in place of a mode, value type
 * checks, and what an empty or absent value yields.
 */
using Dalnovik.IO;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class RegistrySettingsTests
    {
        private const string Root = @"SOFTWARE\DalnovikTests\RegistrySettings";

        [Theory]
        [InlineData(RegistryRedirectionMode.Preferred)]
        [InlineData(RegistryRedirectionMode.Registry64)]
        [InlineData(RegistryRedirectionMode.Registry32)]
        public void ASettingIsReadBackInTheRedirectionModeItWasWrittenIn(RegistryRedirectionMode mode)
        {
            // Each mode gets its own subkey, named Mode followed by the mode's integer value, so
            // one mode's write cannot satisfy another mode's read.
            var key = Root + @"\Mode" + (int)mode;

            RegistrySettings.Write(RegistryHive.LocalMachine, key, "Server", "mail.test.local", mode);
            RegistrySettings.Write(RegistryHive.LocalMachine, key, "Enabled", true, mode);

            Assert.Equal("mail.test.local", RegistrySettings.ReadString(Hive.LocalMachine, key, "Server", mode));
            Assert.True(RegistrySettings.ReadBool(Hive.LocalMachine, key, "Enabled", mode));
        }

        [Fact]
        public void TheBypassOverloadsReachTheSameSettingAndKeepTheValueType()
        {
            var key = Root + @"\Bypass";

            // The bool overload is expected to reach the same setting as Windows64To64, and the
            // value stays an integer: reading it as a string throws a format error instead of
            // converting it.
            RegistrySettings.Write(RegistryHive.LocalMachine, key, "Port", 2525, true);

            Assert.Equal(2525, RegistrySettings.ReadInt(Hive.LocalMachine, key, "Port", 0, RegistryRedirectionMode.Windows64To64));
            Assert.Equal(2525, RegistrySettings.ReadInt(Hive.LocalMachine, key, "Port", true));
            Assert.Throws<RegistryValueFormatException>(() => RegistrySettings.ReadString(Hive.LocalMachine, key, "Port", true));
        }

        [Fact]
        public void AMissingOrEmptyValueGivesTheDefaultOrThrowsWhenRequired()
        {
            var key = Root + @"\Missing";
            // An empty string counts as missing: with a default the default comes back, and
            // without one a missing-value exception is thrown, just as for a value never written.
            RegistrySettings.Write(RegistryHive.LocalMachine, key, "Empty", string.Empty);

            Assert.Equal("fallback", RegistrySettings.ReadString(Hive.LocalMachine, key, "Empty", "fallback"));
            Assert.Throws<RegistryValueMissingException>(() => RegistrySettings.ReadString(Hive.LocalMachine, key, "Empty"));
            Assert.Throws<RegistryValueMissingException>(() => RegistrySettings.ReadInt(Hive.LocalMachine, key, "Absent", false));
        }
    }
}
