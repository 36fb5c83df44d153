/*
 * Abstracts a directory search: callers set the filter, properties, page size, root path, scope
 * and security masks, then call FindAll or FindOne for IDirectoryEntry results. It is disposable,
 * so release it when done.
 */
namespace Dalnovik.DirectoryServices
{
    using System.Collections.Generic;
    using System.DirectoryServices;

    public interface IDirectorySearcher : System.IDisposable
    {
        string Filter { get; set; }

        string[] PropertiesToLoad { get; set; }

        int PageSize { get; set; }

        string RootPath { get; set; }

        SearchScope SearchScope { get; set; }

        SecurityMasks SecurityMasks { get; set; }

        IEnumerable<IDirectoryEntry> FindAll();

        IDirectoryEntry FindOne();
    }
}
