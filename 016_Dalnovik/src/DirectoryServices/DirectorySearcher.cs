namespace Dalnovik.DirectoryServices
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;

    /// <summary>
    /// Provides a managed Idisposable wrapper class for the <see cref="System.DirectoryServices.DirectorySearcher">ADSI DirectorySearcher</see>
    /// </summary>
    public sealed class DirectorySearcher : IDirectorySearcher
    {
        private System.DirectoryServices.DirectoryEntry _rootEntry;
        private System.DirectoryServices.DirectorySearcher _searcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcher"/> class, by using default property values.
        /// </summary>
        public DirectorySearcher()
        {
            // Setting a page size makes the underlying searcher use paged results. Without it, a
            // search stops at the server's size limit instead of returning every match.
            PageSize = 1000;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcher"/> class by setting the <see cref="RootPath"/> property.
        /// </summary>
        /// <param name="rootPath">The search root.</param>
        public DirectorySearcher(string rootPath)
            : this()
        {
            RootPath = rootPath;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcher"/> class using several parameters to set some properties.
        /// </summary>
        /// <param name="rootPath">The search root.</param>
        /// <param name="filter">The LDAP filter string.</param>
        /// <param name="propertiesToLoad">The array of strings that holds the set of properties.</param>
        /// <param name="scope">The search scope.</param>
        public DirectorySearcher(string rootPath, string filter, string[] propertiesToLoad, SearchScope scope)
            : this(rootPath)
        {
            Filter = filter;
            PropertiesToLoad = propertiesToLoad;
            SearchScope = scope;
        }

        #region Implementation of IDirectorySearcher

        /// <summary>
        /// Gets or sets the page size used for searches.
        /// </summary>
        public int PageSize { get; set; }

        public string RootPath { get; set; }

        public SearchScope SearchScope { get; set; }

        public SecurityMasks SecurityMasks { get; set; }

        public string Filter { get; set; }

        public string[] PropertiesToLoad { get; set; }

        /// <summary>
        /// The search runs lazily, on first enumeration and not when FindAll is called. Each
        /// enumeration creates and stores a fresh searcher and disposes the one before it.
        /// </summary>
        public IEnumerable<IDirectoryEntry> FindAll()
        {
            _searcher = CreateSearcher();
            using (SearchResultCollection results = _searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    yield return new Dalnovik.DirectoryServices.DirectoryEntry(result);
                }
            }
        }

        public IDirectoryEntry FindOne()
        {
            // Calling FindOne disposes any searcher and root entry from an earlier call, including
            // one still being enumerated by FindAll.
            _searcher = CreateSearcher();
            var result = _searcher.FindOne();
            return result == null ? null : new Dalnovik.DirectoryServices.DirectoryEntry(result);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            InnerDispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Disposes the current searcher and root entry. The fields are not cleared afterwards, so
        /// a later call disposes the same objects again.
        /// </summary>
        private void InnerDispose()
        {
            if (_searcher != null)
                _searcher.Dispose();
            if (_rootEntry != null)
                _rootEntry.Dispose();
        }

        /// <summary>
        /// Creates the underlying searcher from the current settings.
        /// </summary>
        /// <returns>The configured searcher.</returns>
        private System.DirectoryServices.DirectorySearcher CreateSearcher()
        {
            // Releases the previous native searcher and root entry before replacing them, so
            // repeated searches do not leak handles.
            InnerDispose();

            _rootEntry = new System.DirectoryServices.DirectoryEntry(RootPath);

            // Copies every setting at this moment. Changing properties afterwards only affects the
            // next search.
            _searcher = new System.DirectoryServices.DirectorySearcher(_rootEntry, Filter, PropertiesToLoad, SearchScope)
            {
                PageSize = PageSize,
                SecurityMasks = SecurityMasks
            };
            return _searcher;
        }
    }
}
