/*
 * Checks the identity name types: turning a distinguished name into an LDAP path and back, which
 * format check takes which name, splitting a DOMAIN\account name, trimming translated forms, and
 * constructors that throw ArgumentException on names of another kind.
 */
using System;
using Dalnovik.Identity;
using Xunit;

namespace Dalnovik.Tests.Identity
{
    public class NameTests
    {
        [Theory]
        [InlineData("dc1.example.local", "LDAP://dc1.example.local/CN=PC1,OU=Sales/East,DC=example,DC=local")]
        [InlineData(null, "LDAP://CN=PC1,OU=Sales/East,DC=example,DC=local")]
        public void DistinguishedNameBecomesLdapPathAndBack(string server, string ldapPath)
        {
            const string dn = "CN=PC1,OU=Sales/East,DC=example,DC=local";

            var path = new NameDistinguished(dn).ToLdapPath(server);

            // The slash inside the OU value is escaped as \/ in the path, because a bare slash
            // separates the server from the DN; ToDistinguishedName removes the escape again, and
            // with no server GetDomainController gives null.
            Assert.Equal(ldapPath.Replace("Sales/", @"Sales\/"), path.Value);
            Assert.Equal(server, path.GetDomainController());
            Assert.Equal(dn, path.ToDistinguishedName().Value);
        }

        /// <summary>
        /// Which format check takes which name: the identity constructors try them in turn, so a
        /// name must pass only the checks of its own kind.
        /// </summary>
        [Theory]
        [InlineData("CN=Smith\\, John,OU=Users,DC=example,DC=local", "dn")]
        [InlineData("LDAP://dc1/CN=PC1,DC=example,DC=local", "ldap")]
        [InlineData("ldap://CN=PC1,DC=example,DC=local", "")]
        [InlineData("LDAP://dc1.example.local", "")]
        [InlineData("{4fa050f0-f561-11cf-bdd9-00aa003a77b6}", "guid")]
        [InlineData("S-1-5-21-1004336348-1177238915-682003330-512", "sid")]
        [InlineData("pc1.example.local", "dns")]
        [InlineData("PC1$", "sam")]
        [InlineData("EXAMPLE\\jsmith", "samcompatible")]
        [InlineData("jsmith@example.local", "upn")]
        [InlineData("PC1", "")]
        [InlineData("EXAMPLE\\a\\b", "")]
        [InlineData("", "")]
        public void EachNameFitsOnlyTheFormatOfItsKind(string name, string kind)
        {
            Assert.Equal(kind == "dn", NameDistinguished.IsValidFormat(name));
            Assert.Equal(kind == "ldap", NameLdapPath.IsValidFormat(name));
            Assert.Equal(kind == "guid", NameGuid.IsValidFormat(name));
            Assert.Equal(kind == "sid", NameSid.IsValidFormat(name));
            Assert.Equal(kind == "dns", NameDns.IsValidFormatForComputer(name));
            Assert.Equal(kind == "sam", ComputerNameSam.IsValidFormat(name));
            Assert.Equal(kind == "samcompatible", NameSamCompatible.IsValidFormat(name));
            Assert.Equal(kind == "upn", UserNamePrincipal.IsValidFormat(name));
        }

        [Fact]
        public void SamCompatibleNameSplitsIntoDomainAndAccount()
        {
            var name = new NameSamCompatible("EXAMPLE\\PC1$");

            Assert.Equal("EXAMPLE", name.DomainFlatName);
            Assert.Equal("PC1$", name.FlatName);
        }

        [Fact]
        public void TranslatedFormsAreReducedToTheName()
        {
            // FromDomain drops the trailing slash of a translated domain name and TranslationName
            // adds it back; a flat domain name loses its trailing backslash, and a GUID gains
            // braces.
            Assert.Equal("example.local", NameDns.FromDomain("example.local/").Value);
            Assert.Equal("example.local/", new DomainNameDns("example.local").TranslationName);
            Assert.Equal("EXAMPLE", new DomainNameFlat("EXAMPLE\\").Value);
            Assert.Equal("{4fa050f0-f561-11cf-bdd9-00aa003a77b6}", new NameGuid("4fa050f0-f561-11cf-bdd9-00aa003a77b6").Value);
            // FromComputer passes null through as null and accepts the empty string, though a
            // dotless name such as pc1 is refused below.
            Assert.Null(NameDns.FromComputer(null));
            Assert.Equal(string.Empty, NameDns.FromComputer(string.Empty).Value);
        }

        [Fact]
        public void InvalidNamesAreRejected()
        {
            // Besides names of another kind, an account-less DOMAIN\ name, a double dot in a DNS
            // domain and a lone backslash are refused.
            Assert.Throws<ArgumentException>(() => new NameDistinguished("LDAP://CN=PC1,DC=example"));
            Assert.Throws<ArgumentException>(() => new NameLdapPath("CN=PC1,DC=example"));
            Assert.Throws<ArgumentException>(() => new NameSamCompatible("EXAMPLE\\"));
            Assert.Throws<ArgumentException>(() => new NameFlat("EXAMPLE\\PC1"));
            Assert.Throws<ArgumentException>(() => NameDns.FromComputer("pc1"));
            Assert.Throws<ArgumentException>(() => NameDns.FromDomain("example..local"));
            Assert.Throws<ArgumentException>(() => new DomainNameFlat("\\"));
        }
    }
}
