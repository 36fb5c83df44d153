namespace Dalnovik.DirectoryServices
{
    using System.DirectoryServices;

    /// <summary>
    /// Static entry point for creating directory entries and searchers. Every call goes through
    /// Provider, so assigning a different provider (for example a mock in tests) changes what all
    /// callers get.
    /// </summary>
    public static class DirectoryFactory
    {
        /// <summary>
        /// Starts with the built-in provider so callers work without any setup.
        /// </summary>
        private static IDirectoryFactoryProvider _provider = new DirectoryFactoryProvider();

        public static IDirectoryFactoryProvider Provider
        {
            get { return _provider; }
            // No null check here. Setting null makes every later factory call throw a
            // NullReferenceException.
            set { _provider = value; }
        }

        /// <summary>
        /// Factory methods the create instances of classes that Implement DirectoryEntry class
        /// </summary>
        /// <param name="ldapPath">Full path to the ldap directory</param>
        /// <returns>If <see cref="Provider"/> has not been changed, an instance of the <see cref="Dalnovik.DirectoryServices.DirectoryEntry"/> wrapper.</returns>
        public static IDirectoryEntry CreateDirectoryEntry(string ldapPath)
        {
            return Provider.CreateDirectoryEntry(ldapPath);
        }

        /// <summary>
        /// Factory method that will create instances of classes that implement IDirectorySearcher
        /// </summary>
        /// <param name="entry">The search root.</param>
        /// <param name="filter">The LDAP filter string.</param>
        /// <param name="propertiesToLoad">The properties to load.</param>
        /// <param name="scope">The search scope.</param>
        /// <returns>If <see cref="Provider"/> has not been changed, an instance of the <see cref="Dalnovik.DirectoryServices.DirectorySearcher"/> wrapper.</returns>
        public static IDirectorySearcher CreateDirectorySearcher(IDirectoryEntry entry, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            // The entry is passed whole, but the default provider only reads its Path.
            return Provider.CreateSearcher(entry, filter, propertiesToLoad, scope);
        }

        /// <summary>
        /// The default provider, which builds the real wrappers over System.DirectoryServices.
        /// </summary>
        private sealed class DirectoryFactoryProvider : IDirectoryFactoryProvider
        {
            #region IDirectoryFactoryProvider Members

            /// <summary>
            /// Factory Method that creates instances of classes that implement IDirectoryEntry
            /// </summary>
            /// <param name="ldapPath">Full path to the ldap directory</param>
            /// <returns>A directory entry wrapper.</returns>
            public IDirectoryEntry CreateDirectoryEntry(string ldapPath)
            {
                return new DirectoryEntry(ldapPath);
            }

            public IDirectorySearcher CreateSearcher(IDirectoryEntry entry, string filter, string[] propertiesToLoad,
                                                     SearchScope scope)
            {
                // Only entry.Path is used. The new searcher binds its own root entry from that
                // path, so credentials held by the passed entry are not carried over.
                return new DirectorySearcher(entry.Path, filter, propertiesToLoad, scope);
            }

            #endregion
        }
    }
}
