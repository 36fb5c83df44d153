/*
 * Creates GPOs, writes or removes client-side extension tags on them and links them to directory
 * containers, all through the COM group policy object. Each operation builds a fresh COM instance
 * through one helper, which rejects any calling thread that is not STA. The instance is then
 * opened on the GPO's LDAP path before it is saved. Save and RemoveExtensionTag differ only in the
 * add flag they pass to the COM Save call. Link creation is handed to the link creator built in
 * the constructor, and the link type is derived from the target's objectCategory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Dalnovik.DirectoryServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyComPersister : IGroupPolicyPersister
    {
        private const uint LoadRegistryFlags = 1;
        /// <summary>
        /// Capacity of the StringBuilder that GetDsPath hands to the COM call as its maximum
        /// length.
        /// </summary>
        private const int MaxBufferLength = 260;

        public GroupPolicyComPersister()
        {
            GroupPolicyLinkCreator = new GpEditGroupPolicyLinkCreator();
        }

        public IGroupPolicyLinkCreator GroupPolicyLinkCreator { get; private set; }

        public void Save(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart)
        {
            IComGroupPolicyObject gpoInterface = GetIComGroupPolicyObjectInterface();
            gpoInterface.OpenDSGPO(gpo.LdapPath, LoadRegistryFlags);
            // The first argument selects the machine part rather than the user part; true adds the
            // extension and admin tool GUID pair to the GPO.
            gpoInterface.Save(gpoPart == GpoPart.Machine, true, extensionGuid.ToByteArray(), adminToolGuid.ToByteArray());
        }

        public void RemoveExtensionTag(IGroupPolicyObject gpo, Guid extensionGuid, Guid adminToolGuid, GpoPart gpoPart)
        {
            IComGroupPolicyObject gpoInterface = GetIComGroupPolicyObjectInterface();
            gpoInterface.OpenDSGPO(gpo.LdapPath, LoadRegistryFlags);
            // Same call as Save, but false removes the extension and admin tool GUID pair instead
            // of adding it.
            gpoInterface.Save(gpoPart == GpoPart.Machine, false, extensionGuid.ToByteArray(), adminToolGuid.ToByteArray());
        }

        public string New(string domainLdapPath, string gpoDisplayName)
        {
            var gpoInterface = GetIComGroupPolicyObjectInterface();
            gpoInterface.New(domainLdapPath, gpoDisplayName, LoadRegistryFlags);
            // After New, the same COM instance still refers to the created GPO, so querying its
            // root section yields that GPO's directory path.
            return GetDsPath(GpoSection.GpoSectionRoot, gpoInterface);
        }

        public IGroupPolicyLink NewLink(IGroupPolicyObject gpo, string ldapPath)
        {
            using (var linkRoot = DirectoryServicesFactory.CreateDirectoryEntry(ldapPath))
            {
                var objectCategory = linkRoot.Properties["objectCategory"].ToString();
                // objectCategory holds the schema distinguished name; any category other than
                // Domain-DNS or Organizational-Unit is treated as a site link.
                var linkType = objectCategory.StartsWith("CN=Domain-DNS,", StringComparison.OrdinalIgnoreCase)
                                   ? LinkType.Domain
                                   : objectCategory.StartsWith("CN=Organizational-Unit,", StringComparison.OrdinalIgnoreCase) ? LinkType.Ou : LinkType.Site;
                GroupPolicyLinkCreator.GreateGPOLink(gpo.LdapPath, ldapPath, true);
                return new GroupPolicyLink(ldapPath, gpo.Id, linkType);
            }
        }

        private static IComGroupPolicyObject GetIComGroupPolicyObjectInterface()
        {
            // The COM object must be created on an STA thread, so callers of every public method
            // here need such a thread or get a ThreadStateException.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new ThreadStateException("Invalid ApartmentState. Must be called from an STA thread.");
            }

            var gpoInterface = new ComGroupPolicyObject();
            // Casting the runtime callable wrapper to an interface queries the COM object for it;
            // the second interface is requested only on NT 6.0 and later.
            return (IsVistaOrNewer) ? (IComGroupPolicyObject) (IComGroupPolicyObject2) gpoInterface : (IComGroupPolicyObject) gpoInterface;
        }

        private static bool IsVistaOrNewer
        {
            get { return (Environment.OSVersion.Version.Major > 5); }
        }

        private static string GetDsPath(GpoSection section, IComGroupPolicyObject gpoInterface)
        {
            var buffer = new StringBuilder(MaxBufferLength);
            // The builder's capacity, 260, is passed as the buffer length.
            gpoInterface.GetDSPath(section, buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }
}
