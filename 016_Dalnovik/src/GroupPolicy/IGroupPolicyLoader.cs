/*
 * Finds Group Policy objects and their links in a domain. Objects can be found by display name, by
 * GUID, by LDAP path, all at once, or filtered by an extension GUID in one GpoPart. Every query
 * has a twin overload that also takes a dcName string. Name and list queries return sequences, so
 * a name can match more than one object, while id and path queries return a single object.
 */
namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Collections.Generic;

    using Dalnovik.Identity;

    public interface IGroupPolicyLoader
    {
        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjectsByName(DomainIdentity domain, string name);

        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjectsByName(DomainIdentity domain, string name, string dcName);

        IGroupPolicyObject GetGroupPolicyObjectById(DomainIdentity domain, Guid id);

        IGroupPolicyObject GetGroupPolicyObjectById(DomainIdentity domain, Guid id, string dcName);

        /// <summary>
        /// Path lookups take no DomainIdentity, since the LDAP path alone is the key.
        /// </summary>
        IGroupPolicyObject GetGroupPolicyObjectByPath(string gpoLdapPath);

        IGroupPolicyObject GetGroupPolicyObjectByPath(string gpoLdapPath, string dcName);

        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain);

        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, string dcName);

        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, Guid extensionGuid, GpoPart gpoPart);

        IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, Guid extensionGuid, GpoPart gpoPart, string dcName);

        IEnumerable<IGroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain);

        IEnumerable<IGroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain, string dcName);
    }
}
