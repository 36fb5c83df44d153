/*
 * Records a client-side extension in a group policy object and writes the change to Active
 * Directory. Save and RemoveExtensionTag both pick the computer or user part, change that part's
 * extension list, raise its version, and then call SaveGpoInAd, which writes the object's version
 * number and both extension lists back to the directory entry in one commit.
 */
using System;
using Dalnovik.DirectoryServices;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyAdPersister : IGroupPolicyPersister
    {
        public void Save(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart)
        {
            // Any value other than GpoPart.Machine selects the user part.
            var gpoPartInstance = gpoPart == GpoPart.Machine ? gpo.ComputerPart : gpo.UserPart;
            gpoPartInstance.Extensions.AddExtension(extensionGuid, adminToolGuid);
            // The version is raised before SaveGpoInAd so that the versionNumber written to the
            // directory reflects this change.
            gpoPartInstance.IncrementVersion();
            SaveGpoInAd(gpo);
        }

        public void RemoveExtensionTag(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart)
        {
            // Only the extension GUID is used to remove the entry; adminToolGuid plays no part in
            // removal.
            var gpoPartInstance = gpoPart == GpoPart.Machine ? gpo.ComputerPart : gpo.UserPart;
            gpoPartInstance.Extensions.RemoveExtension(extensionGuid);
            gpoPartInstance.IncrementVersion();
            SaveGpoInAd(gpo);
        }

        /// <summary>Creates a new GPO and does not save it.</summary>
        /// <param name="domainLdapPath">Path of the domain (for example LDAP://Contoso).</param>
        /// <param name="gpoDisplayName">The GPO diasplay name.</param>
        public string New(string domainLdapPath, string gpoDisplayName)
        {
            throw new NotImplementedException();
        }

        /// <summary>Creates a new GPO link and does not save it.</summary>
        public IGroupPolicyLink NewLink(IGroupPolicyObject gpo, string ldapPath)
        {
            throw new NotImplementedException();
        }

        private static void SaveGpoInAd(IGroupPolicyObject gpo)
        {
            var ade = DirectoryServicesFactory.CreateDirectoryEntry(gpo.LdapPath);
            ade.Properties["versionNumber"] = gpo.Version;
            ade.Properties["gPCMachineExtensionNames"] = gpo.ComputerPart.Extensions.ToAdString();
            ade.Properties["gPCUserExtensionNames"] = gpo.UserPart.Extensions.ToAdString();
            // Nothing reaches the directory until CommitChanges; the three property assignments
            // before it only stage values on the entry.
            ade.CommitChanges();
        }
    }
}
