/*
 * One translated SID result: the account kind, an unmanaged pointer to the SID, and DomainIndex
 * into the referenced domain list.
 */
using System; 

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa378489%28v=vs.85%29.aspx
    internal struct LsaTranslatedSid2
    {
        public SidNameUse Use;
        public IntPtr Sid;
        public int DomainIndex;
        public uint Flags;
    }
}
