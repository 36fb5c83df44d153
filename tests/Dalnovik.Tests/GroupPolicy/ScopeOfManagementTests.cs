/*
 * Checks how a ScopeOfManagement reads a container's gpLink value. Each bracketed entry becomes
 * one link, made of an LDAP path and an options number after a semicolon. The block inheritance
 * flag comes from the third constructor argument.
 */
using System.Linq;
using Dalnovik.GroupPolicy;
using Xunit;

namespace Dalnovik.Tests.GroupPolicy
{
    public class ScopeOfManagementTests
    {
        private const string Policies = ",cn=policies,cn=system,DC=test,DC=local";

        [Fact]
        public void AGpLinkValueGivesOneLinkPerPolicyWithItsDisabledAndForcedOptions()
        {
            // The options value sets bit 1 for disabled and bit 2 for forced: 0 is neither, 1
            // disabled, 2 forced, and 3 both.
            var gpLink = "[LDAP://cn={A1B2C3D4-0000-0000-0000-000000000001}" + Policies + ";0]"
                + "[LDAP://cn={A1B2C3D4-0000-0000-0000-000000000002}" + Policies + ";1]"
                + "[LDAP://cn={A1B2C3D4-0000-0000-0000-000000000003}" + Policies + ";2]"
                + "[LDAP://cn={A1B2C3D4-0000-0000-0000-000000000004}" + Policies + ";3]";

            // The third argument 1 is expected to set BlockInHeritance; 0 in the next test leaves
            // it off.
            var som = new ScopeOfManagement("OU=Sales,DC=test,DC=local", gpLink, 1);
            var links = som.Links.ToList();

            // GpoPath is the entry without its brackets and its options suffix.
            Assert.Equal("LDAP://cn={A1B2C3D4-0000-0000-0000-000000000002}" + Policies, links[1].GpoPath);
            Assert.Equal(new[] { false, true, false, true }, links.Select(link => link.IsDisabled));
            Assert.Equal(new[] { false, false, true, true }, links.Select(link => link.IsForced));
            Assert.True(som.BlockInHeritance);
        }

        [Fact]
        public void AContainerWithoutGpLinkHasNoLinksAndInheritsPolicies()
        {
            // A null gpLink gives an empty link list rather than a failure.
            var som = new ScopeOfManagement("OU=Sales,DC=test,DC=local", null, 0);

            Assert.Empty(som.Links);
            Assert.False(som.BlockInHeritance);
        }
    }
}
