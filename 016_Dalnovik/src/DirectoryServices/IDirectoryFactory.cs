/*
 * Creates directory searchers and entries behind interfaces, either from a path alone or with
 * explicit credentials and authentication type, and tests whether an entry exists.
 */
using System.DirectoryServices;

namespace Dalnovik.DirectoryServices
{
    public interface IDirectoryFactory
    {
        IDirectorySearcher CreateSearcher();

        IDirectoryEntry CreateDirectoryEntry(string ldapPath);

        IDirectoryEntry CreateDirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationTypes);
        
        IDirectorySearcher CreateSearcher(string rootPath, string filter, string[] properties, SearchScope scope);

        bool EntryExists(string path);
    }
}
