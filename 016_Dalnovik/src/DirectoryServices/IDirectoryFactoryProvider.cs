/*
 * Creates directory entries from an LDAP path, and searchers rooted at a given entry with a
 * filter, loaded properties and a search scope.
 */
using System.DirectoryServices;

namespace Dalnovik.DirectoryServices
{
    public interface IDirectoryFactoryProvider
    {
        IDirectoryEntry CreateDirectoryEntry(string ldapPath);

        IDirectorySearcher CreateSearcher(IDirectoryEntry entry, string filter, string[] propertiesToLoad, SearchScope scope);
    }
}
