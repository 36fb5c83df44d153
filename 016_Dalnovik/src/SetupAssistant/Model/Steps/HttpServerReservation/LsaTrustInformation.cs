/*
 * Pairs a domain name with an unmanaged pointer to its SID, in the layout native calls use.
 */
using System; 

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa378485%28v=vs.85%29.aspx
    internal struct LsaTrustInformation
    {
        public LsaUnicodeString Name;
        public IntPtr Sid;
    }
}
