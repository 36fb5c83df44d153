using System.Collections.Generic;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Group policy links loader
    /// </summary>
    public interface IGroupPolicyLinkLoader
    {
        /// <summary>
        /// Gets the collection of group policy links for particular domain
        /// </summary>
        /// <param name="domain">The domain for which GP links should be gathered.</param>
        /// <param name="dcName">Name of the domain controller.</param>
        /// <returns>The collection of group policy links.</returns>
        IEnumerable<GroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain, string dcName = null);
    }
}
