using System;
using Dalnovik.Security.License;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// A licence that cannot be added, with the state it was found in.
    /// </summary>
    [Serializable]
    public class SetupCaltafenLicenseException : Exception
    {
        public SetupCaltafenLicenseException(LicenseState licenseState)
            : base("The license cannot be added. License state = " + licenseState)
        {
            LicenseState = licenseState;
        }

        public LicenseState LicenseState { get; private set; }
    }
}
