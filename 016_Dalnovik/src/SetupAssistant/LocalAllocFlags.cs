/*
 * Allocation flags combined with OR; Fixed is zero and sets no bit, so Fixed | ZeroInit equals
 * ZeroInit, 0x0040.
 */
using System; 

namespace Dalnovik.SetupAssistant
{
    // https://docs.microsoft.com/en-us/windows/desktop/Memory/memory-management-constants
    [Flags]
    internal enum LocalAllocFlags
    {
        // LMEM_FIXED (0x0000)
        Fixed = 0x0000,

        Moveable = 0x0020,

        // LMEM_ZEROINIT (0x0040)
        ZeroInit = 0x0040
    }
}
