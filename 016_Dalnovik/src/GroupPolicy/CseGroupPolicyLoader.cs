/*
 * Reads a GPO description held in XML and builds a GroupPolicyObject from the attributes of its
 * root element: identity, display name, directory path, file system path, version and extension
 * list. The extension list is placed in either the user or the machine slot, depending on the
 * requested part, and the other slot is left null. Returns null when the document has no root
 * element.
 */
using System;
using System.Xml;
using Dalnovik.DirectoryServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.GroupPolicy
{
    public class CseGroupPolicyLoader : IGroupPolicyCseParser
    {
        public IGroupPolicyObject Load(GpoPart gpoPart, string gpoXml)
        {
            var document = new XmlDocument();
            document.LoadXml(gpoXml);

            XmlElement gpoRoot = document.DocumentElement;

            if (gpoRoot != null)
            {
                string gpoId = gpoRoot.GetAttribute("Name");
                string displayName = gpoRoot.GetAttribute("Displayname");
                string filesysPath = gpoRoot.GetAttribute("FileSysPath");
                string dsPath = gpoRoot.GetAttribute("DSPath");
                string extensions = gpoRoot.GetAttribute("Extensions");
                // GetAttribute returns an empty string for a missing attribute, so a missing
                // Version makes int.Parse throw and a missing Name makes the Guid constructor
                // throw.
                int version = int.Parse(gpoRoot.GetAttribute("Version"));
                string userExtension = gpoPart == GpoPart.User ? extensions : null;
                string machineExtension = gpoPart == GpoPart.Machine ? extensions : null;
                Guid gpoGuid = new Guid(gpoId);
                string ldapRootPath = GetLdapRootPath(dsPath);
                // For FileSysPath "\\dom\SysVol\dom\Policies\{G}\Machine" and part Machine, the
                // match starts at the last "MACHINE", and the minus one also drops the backslash
                // before it, leaving "\\dom\SysVol\dom\Policies\{G}".
                int gpoPartIndex = filesysPath.ToUpperInvariant().LastIndexOf(gpoPart.ToString().ToUpperInvariant()) - 1;
                string gpoPartPath = filesysPath.Substring(0, gpoPartIndex);

                return new GroupPolicyObject(gpoGuid, displayName, ldapRootPath, gpoPartPath, version, machineExtension,
                                             userExtension);
            }
            return null;
        }

        private static string GetLdapRootPath(string gpoPartLdapPath)
        {
            Tracer.LogEntrance(gpoPartLdapPath);
            return Tracer.LogExit(string.Format(@"LDAP://{0}", gpoPartLdapPath.Substring(gpoPartLdapPath.IndexOf(",") + 1)));
        }
    }
}
