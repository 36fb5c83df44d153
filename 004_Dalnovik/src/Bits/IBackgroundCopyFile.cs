/*
 * COM interface for one file of a BITS job, exposing its remote name, local name and progress.
 */
using System.Runtime.InteropServices;

namespace Dalnovik.Bits
{
    /// <summary>
    /// A file in a BITS job
    /// </summary>
    [ComImport]
    [Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyFile
    {
        /// <summary>
        /// Declaration order fixes the COM vtable slots, so members must not be reordered.
        /// </summary>
        void GetRemoteName([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
        void GetLocalName([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
        void GetProgress(out FileProgress fileProgress);
    }
}
