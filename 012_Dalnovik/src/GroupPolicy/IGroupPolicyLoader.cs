using System;
using System.Collections.Generic;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Group policy objects loader
    /// </summary>
    public interface IGroupPolicyLoader
    {
        /// <summary>
        /// Gets the group policy object by specified identifier.
        /// </summary>
        /// <param name="id">The identifier guid.</param>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="dcName">Name of the domain controller.</param>
        /// <returns>The group policy object instance.</returns>
        GroupPolicyObject GetGroupPolicyObjectById(Guid id, string domainName = null, string dcName = null);

        /// <summary>
        /// Gets the group policy object by specified path to it's location in domain.
        /// </summary>
        /// <param name="gpoLdapPath">The GPO LDAP path.</param>
        /// <returns>The group policy object instance</returns>
        GroupPolicyObject GetGroupPolicyObjectByPath(string gpoLdapPath);

        /// <summary>
        /// Gets the group policy object by its name.
        /// </summary>
        /// <param name="gpoName">Name of the group policy object.</param>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="dcName">Name of the domain controller.</param>
        /// <returns>The group policy object instance.</returns>
        IEnumerable<GroupPolicyObject> GetGroupPolicyObjectByName(string gpoName, string domainName = null, string dcName = null);

        /// <summary>
        /// Gets the collection of group policy objects in active directory domain.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="dcName">Name of the domain controller.</param>
        /// <returns>The collection of group policy objects.</returns>
        IEnumerable<GroupPolicyObject> GetGroupPolicyObjects(string domainName = null, string dcName = null);

        /// <summary>
        /// Gets the collection of group policy objects that have applied client-side extension (CSE) GUID.
        /// </summary>
        /// <param name="extensionGuid">The GUID of the client-side extension.</param>
        /// <param name="gpoPart">The part of group policy object to filter by. Use Machine or User only.</param>
        /// <param name="snapInGuid">The GUID of an Admin Tools</param>
        /// <param name="domainName">Name of the domain to search.</param>
        /// <param name="dcName">Specific domain controller name (to prevent AD replication latency).</param>
        /// <returns>The collection of group policy objects.</returns>
        IEnumerable<GroupPolicyObject> GetGroupPolicyObjects(Guid extensionGuid, GpoPart gpoPart, Guid? snapInGuid = null, string domainName = null, string dcName = null);
    }
}
