using System;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Group policy persister
    /// </summary>
    public interface IGroupPolicyPersister
    {
        /// <summary>
        /// Saves group policy the specified group policy object.
        /// </summary>
        /// <param name="gpo">The group policy object intstance to save.</param>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <param name="adminToolGuid">The admin tool GUID.</param>
        /// <param name="gpoPart">The gpo part to save.</param>
        void Save(GroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart);

        /// <summary>
        /// Reverses Save for the same extension and admin tool pair on the given part of the policy
        /// object.
        /// </summary>
        void RemoveExtensionTag(GroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart);

        /// <summary>
        /// Creates a new group policy object.
        /// </summary>
        /// <param name="domainLdapPath">The domain LDAP path.</param>
        /// <param name="gpoDisplayName">Display name of the group policy object.</param>
        /// <returns>The group policy object instance.</returns>
        GroupPolicyObject New(NameLdapPath domainLdapPath, string gpoDisplayName);

        /// <summary>
        /// Creates a new group policy link.
        /// </summary>
        /// <param name="gpo">The source group policy object.</param>
        /// <param name="ldapPath">The LDAP path of the target (OU or domain), where link should be created.</param>
        /// <returns>The group policy link instance.</returns>
        GroupPolicyLink NewLink(GroupPolicyObject gpo, NameLdapPath ldapPath);

        /// <summary>
        /// Deletes the specified group policy object.
        /// </summary>
        /// <param name="gpo">The group policy object to delete.</param>
        void Delete(GroupPolicyObject gpo);
    }
}
