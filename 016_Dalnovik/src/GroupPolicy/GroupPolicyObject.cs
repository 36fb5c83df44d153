namespace Dalnovik.GroupPolicy
{
    using System;
    using System.DirectoryServices;
    using System.Security.AccessControl;

    /// <summary>
    /// Specifies an object which represent a Group Policy Object.
    /// </summary>
    public class GroupPolicyObject : IGroupPolicyObject
    {
        #region Fields

        /// <summary>The LDAP and filesystem paths of the Group Policy Object.</summary>
        private readonly GroupPolicyPath _path;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyObject" /> class.
        /// </summary>
        /// <param name="id">The unique identifier of the Group Policy Object.</param>
        /// <param name="displayName">The display name (GPO name).</param>
        /// <param name="ldapPath">The Distinguished Name (DN).</param>
        /// <param name="filePath">The path to GPO on filesystem.</param>
        /// <param name="version">The version number (from LDAP).</param>
        /// <param name="computerExtensions">The computer settings extensions</param>
        /// <param name="userExtensions">The user settings extensions</param>
        public GroupPolicyObject(Guid id, string displayName, string ldapPath, string filePath, int version, string computerExtensions, string userExtensions)
            : this(id, displayName, new GroupPolicyPath(ldapPath, filePath), version, computerExtensions, userExtensions)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyObject" /> class with the security
        /// descriptor read from the directory.
        /// </summary>
        /// <param name="id">The unique identifier of the Group Policy Object.</param>
        /// <param name="displayName">The display name (GPO name).</param>
        /// <param name="ldapPath">The Distinguished Name (DN).</param>
        /// <param name="filePath">The path to GPO on filesystem.</param>
        /// <param name="version">The version number (from LDAP).</param>
        /// <param name="securityDescriptor">The security descriptor of the Group Policy Object.</param>
        /// <param name="computerExtensions">The computer settings extensions</param>
        /// <param name="userExtensions">The user settings extensions</param>
        public GroupPolicyObject(Guid id, string displayName, string ldapPath, string filePath, int version, RawSecurityDescriptor securityDescriptor, string computerExtensions, string userExtensions)
            : this(id, displayName, ldapPath, filePath, version, computerExtensions, userExtensions)
        {
            SecurityDescriptor = securityDescriptor;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyObject" /> class.
        /// </summary>
        /// <param name="id">The unique identifier of the Group Policy Object.</param>
        /// <param name="displayName">The display name (GPO name).</param>
        /// <param name="path">The LDAP and filesystem paths.</param>
        /// <param name="version">The version number (from LDAP).</param>
        /// <param name="computerExtensions">The computer settings extensions</param>
        /// <param name="userExtensions">The user settings extensions</param>
        public GroupPolicyObject(Guid id, string displayName, GroupPolicyPath path, int version, string computerExtensions, string userExtensions)
        {
            Id = id;
            DisplayName = displayName;
            _path = path;

            // The 32-bit version keeps the user counter in the high 16 bits and the computer
            // counter in the low 16 bits; 0x00050003 gives user 5 and computer 3.
            short userVersion = ExtractUserVersion(version);
            short computerVersion = ExtractComputerVersion(version);

            // Each part receives its own file and LDAP subpaths, version half and extension
            // string, so the computer side gets the machine extensions.
            ComputerPart = new GroupPolicyPart(_path.FilePathComputer, _path.LdapPathComputer, computerVersion, computerExtensions);
            UserPart = new GroupPolicyPart(_path.FilePathUser, _path.LdapPathUser, userVersion, userExtensions);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the unique identifier of the Group Policy Object.
        /// </summary>
        /// <value>The unique identifier of the Group Policy Object.</value>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the display name (GPO name).
        /// </summary>
        /// <value>The display name (GPO name).</value>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Gets the path on filesystem.
        /// </summary>
        /// <value>The path on filesystem.</value>
        public string FilePath
        {
            get
            {
                return _path.FilePathRoot;
            }
        }

        /// <summary>
        /// Gets the LDAP path.
        /// </summary>
        /// <value>The LDAP path.</value>
        public string LdapPath
        {
            get
            {
                return _path.LdapPathRoot;
            }
        }

        /// <summary>
        /// Gets the version number (from LDAP).
        /// </summary>
        /// <value>The version number (from LDAP).</value>
        public int Version
        {
            get
            {
                // The combined version is rebuilt from the two parts each time it is read rather
                // than kept from the constructor argument.
                return CombineVersions(ComputerPart.Version, UserPart.Version);
            }
        }

        /// <summary>
        /// Gets the extended user properties.
        /// </summary>
        /// <value>The extended user properties.</value>
        public IGroupPolicyPart UserPart { get; private set; }

        /// <summary>
        /// Gets the extended computer properties.
        /// </summary>
        /// <value>The extended computer properties.</value>
        public IGroupPolicyPart ComputerPart { get; private set; }

        /// <summary>
        /// Gets the security descriptor, when it was read with the object.
        /// </summary>
        /// <value>The security descriptor, or null.</value>
        public RawSecurityDescriptor SecurityDescriptor { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Extracts the least significant two bytes in a UINT32 value.
        /// </summary>
        /// <param name="version">The version, read from AD.</param>
        /// <returns>The 2 least significant bytes as a signed 16 bit integer.</returns>
        private static short ExtractComputerVersion(int version)
        {
            // The byte offsets assume little-endian order from BitConverter, which puts the low 16
            // bits at index 0.
            var versionBytes = BitConverter.GetBytes(version);
            var computerVersion = BitConverter.ToInt16(versionBytes, 0);
            return computerVersion;
        }

        /// <summary>
        /// Extracts the most significant two bytes in a UINT32 value.
        /// </summary>
        /// <param name="version">The version, read from AD.</param>
        /// <returns>The 2 most significant bytes as a signed 16 bit integer.</returns>
        private static short ExtractUserVersion(int version)
        {
            var versionBytes = BitConverter.GetBytes(version);
            // The result is signed, so a user counter of 0x8000 or more comes back negative;
            // CombineVersions restores the same bits.
            var userVersion = BitConverter.ToInt16(versionBytes, 2);
            return userVersion;
        }

        /// <summary>
        /// Combines the version of the two policy parts to a UINT32 value.
        /// </summary>
        /// <param name="computerVersion">The computer policy version.</param>
        /// <param name="userVersion">The user policy version.</param>
        /// <returns>A combined version, reflecting the version of both User and Computer part.</returns>
        private static int CombineVersions(short computerVersion, short userVersion)
        {
            var computerVersionBytes = BitConverter.GetBytes(computerVersion);
            var userVersionBytes = BitConverter.GetBytes(userVersion);
            // Two 2-byte arrays give a 4-byte buffer laid out low half first, matching the Extract
            // methods, so extracting and then combining returns the original value.
            var dest = new byte[computerVersionBytes.Length + userVersionBytes.Length];
            Array.Copy(computerVersionBytes, 0, dest, 0, 2);
            Array.Copy(userVersionBytes, 0, dest, 2, 2);
            int combinedVersion = BitConverter.ToInt32(dest, 0);
            return combinedVersion;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return DisplayName + " - " + Id;
        }
        #endregion
    }
}
