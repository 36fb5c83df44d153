/*
 * Exception holding the account names involved in a duplicate SPN; the collection reference is
 * stored as given.
 */
using System;
using System.Collections.Generic;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Duplicate SPN exception
    /// </summary>
    class DuplicateSpnException : Exception
    {
        public DuplicateSpnException(ICollection<string> adObjects)
        {
            this.UserAccounts = adObjects;

        }

        public ICollection<string> UserAccounts { get; private set; }

    }
}
