namespace Dalnovik.Security
{
    /// <summary>
    /// Represents an locally unique identifier of a privilege.
    /// </summary>
    public struct Luid
    {
        /// <summary>
        /// Split into two 32-bit halves to match the native LUID layout.
        /// </summary>
        public int HighPart;
        public int LowPart;
    }
}
