/*
 * Tests how Domain lists computers and containers against a slapd server loaded with LDIF. The
 * data holds an OU and a container at the root, one computer at the root and one inside the OU.
 */
using System.Linq;
using Dalnovik.Net.ActiveDirectory;
using Dalnovik.Tests.Ldap;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class ActiveDirectoryContainerBaseTests
    {
        private const string Suffix = "dc=test,dc=local";

        private static SlapdServer StartDomain()
        {
            // Computers are listed by their dNSHostName values.
            return new SlapdServer(Suffix, @"
dn: ou=Servers,dc=test,dc=local
objectClass: organizationalUnit

dn: cn=Tools,dc=test,dc=local
objectClass: container

dn: cn=PC1,dc=test,dc=local
objectClass: computer
dNSHostName: pc1.test.local

dn: cn=SRV1,ou=Servers,dc=test,dc=local
objectClass: computer
dNSHostName: srv1.test.local");
        }

        [Fact]
        public void ARecursiveListingOfComputersTakesInThoseOfNestedOus()
        {
            using (var server = StartDomain())
            {
                var domain = new Domain(server.LdapPath(Suffix), "test.local");

                // Without recursion only the root-level PC1 is listed, and with recursion SRV1
                // from the OU is added. The result is sorted because its order is not fixed.
                Assert.Equal(new[] { "pc1.test.local" }, domain.GetComputers(false).Select(c => c.Name));
                Assert.Equal(new[] { "pc1.test.local", "srv1.test.local" }, domain.GetComputers(true).Select(c => c.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void AContainerWithoutTheAdvancedViewFlagIsListedAsAVisibleOne()
        {
            using (var server = StartDomain())
            {
                var domain = new Domain(server.LdapPath(Suffix), "test.local");

                // With false both the OU and the container are listed, and with true only the OU
                // Servers.
                Assert.Equal(new[] { "Servers", "Tools" }, domain.GetContainers(false).Select(c => c.Name).OrderBy(n => n));
                Assert.Equal(new[] { "Servers" }, domain.GetContainers(true).Select(c => c.Name));
            }
        }
    }
}
