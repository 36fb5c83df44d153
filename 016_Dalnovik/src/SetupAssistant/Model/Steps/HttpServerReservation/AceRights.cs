using System;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// Access rights of an ACE; each has its two-letter SDDL name, e.g. GenericExecute is "GX".
    /// </summary>
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa374928%28v=vs.85%29.aspx
    [Flags]
    public enum AceRights : uint
    {
        None = 0,
        StandardDelete = 0x00010000,
        ReadControl = 0x00020000,
        WriteDac = 0x00040000,
        WriteOwner = 0x00080000,
        GenericAll = 0x10000000,
        GenericExecute = 0x20000000,
        GenericWrite = 0x40000000,
        GenericRead = 0x80000000
    }
}
