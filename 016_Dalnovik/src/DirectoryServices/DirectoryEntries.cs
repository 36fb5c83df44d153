/*
 * Presents the children of a System.DirectoryServices entry as IDirectoryEntry wrappers.
 * Enumerating builds a list of wrappers on first use and keeps it. Add and Remove work directly on
 * the underlying child collection and do not change that kept list.
 */
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Dalnovik.DirectoryServices
{
    internal class DirectoryEntries : IDirectoryEntries
    {
        private readonly System.DirectoryServices.DirectoryEntry _entry;
        private List<IDirectoryEntry> _children;

        public DirectoryEntries(System.DirectoryServices.DirectoryEntry entry)
        {
            _entry = entry;
        }

        public IEnumerator<IDirectoryEntry> GetEnumerator()
        {
            Populate();
            return _children.GetEnumerator();
        }

        private void Populate()
        {
            // The list is built once, so enumerating again after Add or Remove still returns the
            // earlier set of children.
            if (_children == null)
            {
                IEnumerable<IDirectoryEntry> enumerable = _entry.Children.Cast<System.DirectoryServices.DirectoryEntry>().Select(c => (IDirectoryEntry)new DirectoryEntry(c));
                _children = new List<IDirectoryEntry>(enumerable);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public IDirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(_entry.Children.Add(name, schemaClassName));
        }

        public void Remove(IDirectoryEntry entry)
        {
            // Only this assembly's DirectoryEntry works here, because the underlying entry is
            // reached through MSEntry; any other IDirectoryEntry makes the cast throw
            // InvalidCastException.
            DirectoryEntry c = (DirectoryEntry)entry;
            _entry.Children.Remove(c.MSEntry);
        }
    }
}
