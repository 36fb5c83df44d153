using System;
using Dalnovik.License;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Manages deserialized License object.
    /// </summary>
    class LicenseManager
    {
        /// <summary>
        /// Created on first use of Instance and then kept, so the licence is read from the
        /// directory only once per process. A failed read is kept as well.
        /// </summary>
        private static LicenseManager instance;

        /// <summary>
        /// The license
        /// </summary>
        public CaltafenRemoteAdminLicense License { get; private set; }

        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseManager"/> class.
        /// </summary>
        public LicenseManager()
        {
            // Any failure while loading leaves License null and stores the message in
            // ErrorMessage.
            ADLicensePersistance persistence = new ADLicensePersistance();
            try
            {
                this.License = new CaltafenRemoteAdminLicense(persistence, "Dalnovik.RemoteAdmin.Command.Resources.LicenseResources");
            }
            catch (Dalnovik.Exceptions.LicenseMissingException e)
            {
                ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }


        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static LicenseManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LicenseManager();
                }

                return instance;
            }
        }


        /// <summary>
        /// Gets the license error message.
        /// </summary>
        /// <param name="licenseState">State of the license.</param>
        /// <returns></returns>
        private string GetLicenseErrorMessage(LicenseState licenseState)
        {
            // States without a case, including Trial and Valid, return an empty string.
            string errorMessage = string.Empty;

            switch (licenseState)
            {
                case LicenseState.FreeLicense:
                    errorMessage = License.GetResourceString("FreeLicense");
                    break;
                case LicenseState.InvalidLicense:
                case LicenseState.NearlyExpired:
                    errorMessage = License.GetResourceString("InvalidLicense");
                    break;

                case LicenseState.UnLicensed:
                    errorMessage = License.GetResourceString("UnLicensed");
                    break;

                case LicenseState.TrialExpired:
                    errorMessage = License.GetResourceString("TrialExpired");
                    break;
            }

            return errorMessage;
        }

        /// <summary>
        /// Determines whether the license is valid.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>
        /// 	<c>true</c> if [is license state valid]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLicenseValid(out string reason)
        {
            bool isValid = true;
            reason = string.Empty;

            // License is null when loading failed in the constructor. Only Trial and Valid pass;
            // NearlyExpired is rejected with the InvalidLicense text.
            if (License == null)
            {
                reason = "No license found";
                isValid = false;
            }
            else if (License.LicenseState != LicenseState.Trial &&
                     License.LicenseState != LicenseState.Valid)
            {
                reason = this.GetLicenseErrorMessage(License.LicenseState);
                isValid = false;
            }

            return isValid;
        }
    }
}
