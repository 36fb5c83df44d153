/*
 * Presents either a System.DirectoryServices entry or a search result as one IDirectoryEntry. Path
 * and properties are taken in the constructor. For a search result, the underlying entry is bound
 * only when MSEntry is first read. Children, options, security, commit, invoke and refresh all go
 * through MSEntry. Dispose releases the underlying entry only if one exists.
 */
using System;
using System.DirectoryServices;

namespace Dalnovik.DirectoryServices
{
    internal sealed class DirectoryEntry : IDirectoryEntry, IDisposable
    {
        /// <summary>
        /// This is null when the wrapper is built from an entry rather than from a search result.
        /// </summary>
        private readonly SearchResult _searchResult;
        private readonly IPropertyCollection _properties;
        private readonly string _path;
        /// <summary>
        /// For a search result this stays null until MSEntry binds it. For the other constructors
        /// it is set at once.
        /// </summary>
        private System.DirectoryServices.DirectoryEntry _msEntry;
        private DirectoryEntries _children;
        private DirectoryEntryConfiguration _options;

        public DirectoryEntry(System.DirectoryServices.DirectoryEntry entry)
        {
            _msEntry = entry;
            _path = entry.Path;
            _properties = new PropertyCollection(entry.Properties);
        }

        public DirectoryEntry(SearchResult searchResult)
        {
            _searchResult = searchResult;
            _path = _searchResult.Path;
            // Properties come from the search result itself, so building the wrapper does not bind
            // an entry.
            _properties = new PropertyCollection(searchResult);
        }

        /// <summary>
        /// Both string constructors create a new underlying entry and then pass it to the entry
        /// constructor.
        /// </summary>
        public DirectoryEntry(string ldapPath) : this(new System.DirectoryServices.DirectoryEntry(ldapPath))
        {
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationTypes) : this(new System.DirectoryServices.DirectoryEntry(path, username, password, authenticationTypes))
        {
        }

        public IDirectoryEntries Children
        {
            get
            {
                if (_children == null)
                {
                    _children = new DirectoryEntries(MSEntry);
                }
                return _children;
            }
        }

        internal System.DirectoryServices.DirectoryEntry MSEntry
        {
            get
            {
                // This binds the entry at most once per wrapper. Later calls reuse the same
                // instance, so changes made before CommitChanges stay on that one object.
                if (_msEntry == null)
                {
                    _msEntry = _searchResult.GetDirectoryEntry();
                }
                return _msEntry;
            }
        }

        public IPropertyCollection Properties
        {
            get { return _properties; }
        }

        public string Path
        {
            get { return _path; }
        }

        public IDirectoryEntryOptions Options
        {
            get
            {
                if (_options == null)
                {
                    // The options wrapper is created once and keeps a reference to this entry's
                    // configuration object.
                    _options = new DirectoryEntryConfiguration(MSEntry.Options);                    
                }
                return _options;
            }
        }


        public ActiveDirectorySecurity ObjectSecurity
        {
            get { return this.MSEntry.ObjectSecurity; }
            set { this.MSEntry.ObjectSecurity = value; }
        }


        public void CommitChanges()
        {
            MSEntry.CommitChanges();
        }

        public object InvokeGet(string propertyName)
        {
            return MSEntry.InvokeGet(propertyName);
        }

        public void InvokeSet(string propertyName, object value)
        {
            // The value is wrapped in a one-element array. Otherwise, a value that is itself an
            // object[] would be spread into separate arguments.
            MSEntry.InvokeSet(propertyName, new object[] { value });
        }

        public void RefreshCache()
        {
            MSEntry.RefreshCache();
        }

        public void RefreshCache(string[] properties)
        {
            MSEntry.RefreshCache(properties);
        }

        public void Dispose()
        {
            // If the wrapper came from a search result and MSEntry was never read, nothing is
            // bound and there is nothing to release.
            if (_msEntry != null)
            {
                _msEntry.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        
    }

    /// <summary>
    /// Passes SecurityMasks reads and writes straight to the wrapped configuration of the
    /// underlying entry.
    /// </summary>
    internal class DirectoryEntryConfiguration : IDirectoryEntryOptions
    {
        private readonly System.DirectoryServices.DirectoryEntryConfiguration _options;

        public DirectoryEntryConfiguration(System.DirectoryServices.DirectoryEntryConfiguration options)
        {
            _options = options;
        }

        public SecurityMasks SecurityMasks
        {
            get { return _options.SecurityMasks; }
            set { _options.SecurityMasks = value; }
        }
    }
}
