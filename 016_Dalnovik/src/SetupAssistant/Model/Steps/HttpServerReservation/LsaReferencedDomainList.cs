/*
 * Entries counts the LsaTrustInformation items that Domains points to in unmanaged memory; the
 * field order fixes the native layout.
 */
using System; 

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa378481%28v=vs.85%29.aspx
    // http://pinvoke.net/default.aspx/advapi32/LsaLookupSids.html
    internal struct LsaReferencedDomainList
    {
        public uint Entries;
        public IntPtr Domains;
    }
}
