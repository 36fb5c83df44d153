/*
 * Writes policy objects. Save and RemoveExtensionTag act on one part, given an extension and admin
 * tool GUID; New returns a string; NewLink returns a link.
 */
namespace Dalnovik.GroupPolicy
{
    using System;

    using Dalnovik.IO;

    public interface IGroupPolicyPersister
    {
        void Save(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart);

        void RemoveExtensionTag(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart);

        string New(string domainLdapPath, string gpoDisplayName);

        IGroupPolicyLink NewLink(IGroupPolicyObject gpo, string ldapPath);
    }
}
