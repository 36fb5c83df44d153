/*
 * Logs a DirectoryEntry as "DE: " followed by its Path, whatever the log level.
 */
using System.DirectoryServices;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Directory Entry Logger returns information about a DirectoryEntry
    /// </summary>
    public class DirectoryEntryLogger :
        ITypeLogger<DirectoryEntry>
    {
        #region ITypeLogger

        public string ToString(object value, int logLevel)
        {
            // The as cast yields null for any other type; TypeLogger calls this only after
            // matching DirectoryEntry in the value's type chain.
            return ToString(value as DirectoryEntry, logLevel);
        }

        #endregion

        #region ITypeLogger<DirectoryEntry>

        public string ToString(DirectoryEntry value, int logLevel)
        {
            return "DE: " + value.Path;
        }

        #endregion
    }
}
