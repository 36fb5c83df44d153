/*
 * Encodes a certificate name string into a name blob through Module1.CertStrToNameW. It returns
 * zero on success and an error code otherwise.
 */
using System;

namespace Dalnovik.Interop
{
    public class CryptoAPI: IDisposable
    {
        public CryptoAPI()
        {}

        ~CryptoAPI () { Dispose(false); }

        private unsafe static uint CreateCertNameBlob(char* certName, _CRYPTOAPI_BLOB* certNameBlob)
        {
            uint result = 0;

            // This first call passes no output buffer, so it only writes the required byte count
            // into the blob's leading uint. The second call fills a buffer of that size.
            if (Module1.CertStrToNameW(65537u, certName, 3u, null, null, (uint*)certNameBlob, null) == 0u)
		    {		
			    result = Module1.GetLastError();
		    }
		    else
		    {
			    void* pData = Module1.CryptMemAlloc(*(uint*)certNameBlob);
			    *(int*)((byte*)certNameBlob + 4) = (int)pData;
			    if (pData == null)
			    {
				    result = 8u;
			    }
			    else if (Module1.CertStrToNameW(65537u, certName, 3u, null, (byte*)pData, (uint*)certNameBlob, null) == 0u)
		        {
		            result = Module1.GetLastError();
		        }
		    }

            return result;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
