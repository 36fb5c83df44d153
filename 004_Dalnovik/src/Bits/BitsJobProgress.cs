using System.Runtime.InteropServices;

namespace Dalnovik.Bits
{
    /// <summary>
    /// Progress of a job as displayed by <see cref="BitsManager"/>
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct BitsJobProgress
    {
        /// <summary>
        /// Total bytes to download
        /// </summary>
        [MarshalAs(UnmanagedType.U8)]
        public ulong BytesTotal;
        /// <summary>
        /// Total bytes downloaded
        /// </summary>
        /// <remarks>
        /// <para>
        /// Bytes transferred maybe written to the server before it is received
        /// and acknowledged for uploads. Therefore, this value may be larger than
        /// <see cref="BytesTotal"/>
        /// </para>
        /// <para>
        /// <b>Versions:</b> 1.2+ Only
        /// </para>
        /// </remarks>
        [MarshalAs(UnmanagedType.U8)]
        public ulong BytesTransferred;
        /// <summary>
        /// Total files to download
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint FilesTotal;
        /// <summary>
        /// Total files downloaded
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint FilesTransferred;
    }
}
