namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;

    using Identity;

    /// <summary>
    /// Information about a GPOs LDAP and filesystem paths
    /// </summary>
    public class GroupPolicyPath
    {
        /// <summary>
        /// Pattern, matching any un-escaped forward slash
        /// </summary>
        private const string UnescapedSlashPattern = @"(?<!\\)/";

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyPath"/> class.
        /// </summary>
        /// <param name="ldapPathRoot">The LDAP path root.</param>
        /// <param name="filePathRoot">The file path root.</param>
        public GroupPolicyPath(string ldapPathRoot, string filePathRoot)
        {
            LdapPathRoot = ldapPathRoot;
            FilePathRoot = filePathRoot;

            // The user and computer settings sit in the User and Machine subfolders of the policy
            // folder on disk.
            FilePathUser = Path.Combine(FilePathRoot, @"User");
            FilePathComputer = Path.Combine(FilePathRoot, @"Machine");

            // This derives the user and computer LDAP paths and throws if the root path contains
            // no unescaped '/'.
            ExtractLdapSubPaths(ldapPathRoot);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyPath"/> class.
        /// </summary>
        /// <param name="ldapPathRoot">The LDAP path root.</param>
        /// <param name="ldapPathComputer">The LDAP computer root.</param>
        /// <param name="ldapPathUser">The LDAP user root.</param>
        /// <param name="filePathRoot">The file path root.</param>
        /// <param name="filePathComputer">The file computer root.</param>
        /// <param name="filePathUser">The file user root.</param>
        public GroupPolicyPath(string ldapPathRoot, string ldapPathComputer, string ldapPathUser, string filePathRoot, string filePathComputer, string filePathUser)
        {
            LdapPathRoot = ldapPathRoot;
            LdapPathComputer = ldapPathComputer;
            LdapPathUser = ldapPathUser;
            FilePathRoot = filePathRoot;
            FilePathComputer = filePathComputer;
            FilePathUser = filePathUser;
        }

        /// <summary>
        /// Gets the LDAP path root.
        /// </summary>
        /// <value>The LDAP path root.</value>
        public string LdapPathRoot { get; private set; }

        /// <summary>
        /// Gets the LDAP path to the computer part.
        /// </summary>
        /// <value>The LDAP path to the computer part.</value>
        public string LdapPathComputer { get; private set; }

        /// <summary>
        /// Gets the LDAP path to the user part.
        /// </summary>
        /// <value>The LDAP path to the user part.</value>
        public string LdapPathUser { get; private set; }

        /// <summary>
        /// Gets the file path root.
        /// </summary>
        /// <value>The file path root.</value>
        public string FilePathRoot { get; private set; }

        /// <summary>
        /// Gets the file path to the computer part.
        /// </summary>
        /// <value>The file path to the computer part.</value>
        public string FilePathComputer { get; private set; }

        /// <summary>
        /// Gets the file path to the user part.
        /// </summary>
        /// <value>The file path to the user part.</value>
        public string FilePathUser { get; private set; }

        private void ExtractLdapSubPaths(string ldapPathRoot)
        {
            // Searching right to left finds the last unescaped '/', the one that separates the
            // host or scheme from the DN, so an escaped "\/" inside the DN is not taken for it.
            var match = Regex.Match(ldapPathRoot, UnescapedSlashPattern, RegexOptions.RightToLeft);
            if (!match.Success)
            {
                throw new Dalnovik.Identity.InvalidNameFormatException(ldapPathRoot + " is not a valid LDAP path");
            }

            var part1 = ldapPathRoot.Substring(0, match.Index + 1);
            var part2 = ldapPathRoot.Substring(match.Index + 1);

            // Use InvariantCulture to avoid culture-specific formatting
            LdapPathUser = string.Format(CultureInfo.InvariantCulture, "{0}CN=User,{1}", part1, part2);
            LdapPathComputer = string.Format(CultureInfo.InvariantCulture, "{0}CN=Machine,{1}", part1, part2);
        }
    }
}
