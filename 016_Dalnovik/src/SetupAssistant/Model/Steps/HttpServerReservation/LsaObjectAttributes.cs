/*
 * Mirrors a native attributes record. C# structs default to sequential layout, so this field order
 * is the memory layout, and reordering or adding fields changes what native code reads.
 */
using System; 

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa378450%28v=vs.85%29.aspx
    internal struct LsaObjectAttributes
    {
        public UInt32 Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public UInt32 Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }
}
