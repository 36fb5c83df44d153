/*
 * Tests identity types: a user built from a well-known SID compares by SAM name ignoring case,
 * local and empty names are rejected, and names that cannot be translated are refused or reported
 * as missing. A stub provider feeds the operating system checks, which derive the family and the
 * domain controller flag from version, product type and R2 flag.
 */
using System;
using Dalnovik.Identity;
using Xunit;

namespace Dalnovik.Tests.Identity
{
    public class IdentityTests
    {
        [Fact]
        public void UserIdentityFromWellKnownSidComparesBySamNameIgnoringCase()
        {
            var administrators = new UserIdentity("S-1-5-32-544");
            // The same SID with a differently cased name must give equal objects and equal hash
            // codes, so hashing must also ignore case.
            var same = new UserIdentity("S-1-5-32-544") { SamCompatibleName = new NameSamCompatible("builtin\\ADMINISTRATORS") };

            Assert.Equal("BUILTIN\\Administrators", administrators.ToString());
            Assert.Equal(administrators, same);
            Assert.Equal(administrators.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(administrators, new UserIdentity("S-1-5-32-545"));
        }

        [Fact]
        public void UserIdentityRejectsLocalAndEmptyNamesBeforeAnyDirectoryLookup()
        {
            // A name whose domain part is this machine's name counts as local and throws, while
            // EXAMPLE\someone is not local.
            Assert.Throws<LocalUserException>(() => new UserIdentity(Environment.MachineName + "\\someone"));
            Assert.Throws<InvalidNameFormatException>(() => new UserIdentity(string.Empty));
            Assert.False(UserIdentity.IsLocalAccount("EXAMPLE\\someone"));
        }

        [Fact]
        public void NamesThatCannotBeTranslatedAreReportedAsInvalid()
        {
            // Both the LDAP URL and the bare DN give false instead of throwing when the name
            // cannot be resolved.
            Assert.False(ComputerIdentity.Exists("LDAP://CN=PC1,DC=example,DC=local"));
            Assert.False(ComputerIdentity.Exists("CN=PC1,DC=example,DC=local"));
            Assert.Throws<InvalidNameFormatException>(() => new DomainIdentity("example.local"));
            Assert.Throws<ArgumentException>(() => new DomainIdentity(null));
        }

        /// <summary>
        /// Version 5.2 with product type 3 gives 2003 or 2003 R2 depending on IsR2. With type 1,
        /// 5.2 is XP even when IsR2 is set. Version 6.1 splits into 2008 R2 and 7 by product type.
        /// 6.2 is UnknownFutureOS, 5.3 is Unknown, and anything not NT is Unknown.
        /// </summary>
        [Theory]
        [InlineData(true, 5, 2, 3, false, OperatingSystemFamily.WindowsServer2003)]
        [InlineData(true, 5, 2, 3, true, OperatingSystemFamily.WindowsServer2003R2)]
        [InlineData(true, 5, 2, 1, true, OperatingSystemFamily.WindowsXP)]
        [InlineData(true, 6, 1, 2, false, OperatingSystemFamily.WindowsServer2008R2)]
        [InlineData(true, 6, 1, 1, false, OperatingSystemFamily.Windows7)]
        [InlineData(true, 6, 2, 1, false, OperatingSystemFamily.UnknownFutureOS)]
        [InlineData(true, 5, 3, 1, false, OperatingSystemFamily.Unknown)]
        [InlineData(false, 6, 1, 1, false, OperatingSystemFamily.Unknown)]
        public void OperatingSystemFamilyFollowsVersionAndProductType(bool isWinNT, int major, int minor, int productType, bool isR2, OperatingSystemFamily expected)
        {
            var information = new OperatingSystemInformation(new Provider { IsWinNT = isWinNT, Version = new Version(major, minor), ProductType = productType, IsR2 = isR2 });

            Assert.Equal(expected, information.OperatingSystemFamily);
            // Only product type 2 marks a domain controller.
            Assert.Equal(productType == 2, information.IsDomainController);
        }

        /// <summary>
        /// Lets each row set version values directly instead of reading them from the running
        /// machine.
        /// </summary>
        private class Provider : IOperatingSystemInformationProvider
        {
            public int ProductType { get; set; }
            public Version Version { get; set; }
            public bool IsR2 { get; set; }
            public bool IsWinNT { get; set; }
            public int ServicePack { get; set; }
        }
    }
}
