namespace Dalnovik.GroupPolicy
{
    using System;

    /// <summary>
    /// A link item enabling a GPO for a specific organizational unit
    /// </summary>
    public class GroupPolicyLink : IGroupPolicyLink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyLink"/> class.
        /// </summary>
        /// <param name="ldapPath">The LDAP path of the link.</param>
        /// <param name="gpoGuid">The GPO GUID.</param>
        /// <param name="linkType">Type of the link.</param>
        public GroupPolicyLink(string ldapPath, Guid gpoGuid, LinkType linkType)
        {
            // The LDAP path here is the linked container, such as an OU or the domain, not the
            // policy itself.
            LdapPath = ldapPath;
            GpoGuid = gpoGuid;
            LinkType = linkType;
        }

        /// <summary>
        /// Gets the LDAP path of the link.
        /// </summary>
        /// <value>The LDAP path of the link.</value>
        public string LdapPath { get; private set; }

        /// <summary>
        /// Gets the Group Policy Object guid.
        /// </summary>
        /// <value>The group policy.</value>
        public Guid GpoGuid { get; private set; }

        /// <summary>
        /// Gets the type of the link.
        /// </summary>
        /// <value>The type of the link.</value>
        public LinkType LinkType { get; private set; }
    }
}
