/*
 * Mirrors a subset of System.DirectoryServices.DirectoryEntry as an interface, so code can reach a
 * directory object's children, properties, path, options and security through IDirectoryEntry,
 * IDirectoryEntries and IPropertyCollection instead of the concrete class.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;

namespace Dalnovik.DirectoryServices
{
    public interface IDirectoryEntry : IDisposable
    {
        IDirectoryEntries Children { get; }
        
        IPropertyCollection Properties { get; }

        string Path { get; }
        
        IDirectoryEntryOptions Options { get; }

        /// <Definition>System.DirectoryServices.DirectoryEntry.ObjectSecurity</Definition>
        ActiveDirectorySecurity ObjectSecurity { get; set; }

        void CommitChanges();

        object InvokeGet(string propertyName);

        void InvokeSet(string propertyName, object value);

        void RefreshCache();

        void RefreshCache(string[] properties);
    }
}
