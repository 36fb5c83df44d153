/*
 * Holds no state. Dispose and the finalizer both call an empty Dispose(bool), so disposing only
 * suppresses finalization.
 */
using System;

namespace Dalnovik.Interop
{
    public class PasswordManagement: IDisposable
    {
        public PasswordManagement()
        {}

        ~PasswordManagement() { Dispose(false); }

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
