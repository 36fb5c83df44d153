using System;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/ms721841%28v=vs.85%29.aspx
    internal struct LsaUnicodeString
    {
        /// <summary>
        /// Lengths are in bytes, not characters, and the buffer need not end with a null.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }
}
