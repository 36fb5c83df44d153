/*
 * Routes creation of directory entries and searchers, and directory existence checks, through one
 * replaceable IDirectoryFactory held in the static Creator property. Each static method passes its
 * arguments unchanged to Creator, so assigning a different factory sends every later call there.
 * DSCreator, installed by the static constructor, builds the Dalnovik wrapper types and asks
 * System.DirectoryServices whether a path exists.
 */
namespace Dalnovik.DirectoryServices
{
    using System.DirectoryServices;

    public static class DirectoryServicesFactory
    {
        /// <summary>
        /// Runs before the class is first used, so Creator holds a DSCreator unless a caller
        /// assigns another value; if a caller assigns null, every forwarding method throws
        /// NullReferenceException.
        /// </summary>
        static DirectoryServicesFactory()
        {
            Creator = new DSCreator();
        }

        #region Methods

        /// <summary>
        /// Gets or sets the factory used to create directory entries and searchers.
        /// By default it is a <see cref="Dalnovik.DirectoryServices.DSCreator"/>.
        /// </summary>
        public static IDirectoryFactory Creator { get; set; }

        public static bool EntryExists(string path)
        {
            return Creator.EntryExists(path);
        }

        public static IDirectorySearcher CreateSearcher()
        {
            return Creator.CreateSearcher();
        }

        public static IDirectoryEntry CreateDirectoryEntry(string ldapPath)
        {
            return Creator.CreateDirectoryEntry(ldapPath);
        }

        public static IDirectoryEntry CreateDirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            return Creator.CreateDirectoryEntry(path, username, password, authenticationType);
        }

        public static IDirectorySearcher CreateSearcher(string rootPath, string filter, string[] properties,
                                                              SearchScope searchScope)
        {
            return Creator.CreateSearcher(rootPath, filter, properties, searchScope);
        }

        #endregion
    }

    public class DSCreator : IDirectoryFactory
    {
        public IDirectorySearcher CreateSearcher()
        {
            // Resolves to the Dalnovik wrapper in this namespace, whose parameterless constructor
            // sets PageSize to 1000 and leaves the root path, filter and properties for the caller
            // to set.
            return new DirectorySearcher();
        }

        public IDirectoryEntry CreateDirectoryEntry(string ldapPath)
        {
            return new Dalnovik.DirectoryServices.DirectoryEntry(ldapPath);
        }

        public IDirectorySearcher CreateSearcher(string rootPath, string filter, string[] properties,
                                                 SearchScope scope)
        {
            return new DirectorySearcher(rootPath, filter, properties, scope);
        }

        public IDirectoryEntry CreateDirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationTypes)
        {
            return new Dalnovik.DirectoryServices.DirectoryEntry(path, username, password, authenticationTypes);
        }

        public bool EntryExists(string path)
        {
            return System.DirectoryServices.DirectoryEntry.Exists(path);
        }
    }
}
