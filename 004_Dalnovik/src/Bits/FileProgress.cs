using System.Runtime.InteropServices;

namespace Dalnovik.Bits
{
    /// <summary>
    /// Progress of a single file within a BITS job
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct FileProgress
    {
        /// <summary>
        /// The field order and Pack = 8 must match the native BG_FILE_PROGRESS layout that
        /// GetProgress fills in.
        /// </summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;
        /// <summary>
        /// A native BOOL: nonzero means the file has finished transferring.
        /// </summary>
        public int Completed;
    }
}
