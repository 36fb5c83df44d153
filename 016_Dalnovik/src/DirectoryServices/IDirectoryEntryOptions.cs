/*
 * Exposes a directory entry's security masks option, which selects which parts of the security
 * descriptor are read or written.
 */
using System.DirectoryServices;

namespace Dalnovik.DirectoryServices
{
    public interface IDirectoryEntryOptions
    {
        /// <Definition>System.DirectoryServices.DirectoryEntry.Options.SecurityMasks</Definition>
        SecurityMasks SecurityMasks { get; set; }
    }
}
