/*
 * Abstracts a directory entry's children as an enumerable collection that can be added to by name
 * and schema class, or removed from.
 */
using System.Collections.Generic;
using System.Collections;

namespace Dalnovik.DirectoryServices
{
    public interface IDirectoryEntries : IEnumerable<IDirectoryEntry>, IEnumerable
    {
        IDirectoryEntry Add(string name, string schemaClassName);

        void Remove(IDirectoryEntry entry);
    }
}
