namespace Dalnovik.DirectoryObjectPicker
{
    /// <summary>
    /// An object picked in the directory.
    /// </summary>
    public class DirectoryObject
    {
        public DirectoryObject(string name, string upn, string path)
        {
            Name = name;
            Upn = upn;
            Path = path;
        }

        /// <summary>
        /// The object's relative name, e.g. "Jane Doe" or "PC1".
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The user principal name; empty for objects without one.
        /// </summary>
        public string Upn { get; private set; }

        /// <summary>
        /// The ADsPath, e.g. "LDAP://dc.example.local/CN=PC1,CN=Computers,DC=example,DC=local".
        /// </summary>
        public string Path { get; private set; }
    }
}
