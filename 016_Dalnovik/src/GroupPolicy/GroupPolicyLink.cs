namespace Dalnovik.GroupPolicy
{
    using System;

    using Identity;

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
        /// Initializes a new instance of the <see cref="GroupPolicyLink"/> class for a container
        /// given by its distinguished name.
        /// </summary>
        /// <param name="distinguishedName">The distinguished name of the linked container.</param>
        /// <param name="gpoGuid">The GPO GUID.</param>
        /// <param name="linkType">Type of the link.</param>
        public GroupPolicyLink(NameDistinguished distinguishedName, Guid gpoGuid, LinkType linkType)
            : this(distinguishedName.ToLdapPath().Value, gpoGuid, linkType)
        {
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

        /// <summary>
        /// Gets the distinguished name of the linked container: the LDAP path without its prefix
        /// and server.
        /// </summary>
        /// <value>The distinguished name of the link.</value>
        public string DistinguishedName
        {
            get { return new NameLdapPath(LdapPath).ToDistinguishedName().Value; }
        }
    }
}
