/*
 * Holds one part of a group policy object: its file and LDAP paths, a version counter and the
 * extension list parsed from a string.
 */
using System;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyPart : IGroupPolicyPart
    {
        public GroupPolicyPart(string filePath, string ldapPath, short version, string extensions)
        {
            FilePath = filePath;
            LdapPath = ldapPath;
            Version = version;
            Extensions = new ExtensionDictionary(extensions);
        }

        public short Version { get; private set; }

        public string FilePath { get; private set; }

        public string LdapPath { get; private set; }

        public ExtensionDictionary Extensions { get; private set; }

        public void IncrementVersion()
        {
            // Version is a short; in the default unchecked context 32767 wraps to -32768.
            Version++;
        }

        public override string ToString()
        {
            return LdapPath;
        }
    }
}
