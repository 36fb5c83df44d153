/*
 * Loads one licence under a fixed product name and decides whether it allows the commands to run.
 * The constructor catches any load failure, keeps its message in ErrorMessage and leaves License
 * null. Instance builds the manager on its first read, and later reads reuse that object and its
 * loaded licence. IsLicenseValid then turns the licence's type and state into a yes or no answer,
 * with a reason string from the licence resources.
 */
using System;
using Dalnovik.Adx.Resources;
using Dalnovik.Exceptions;
using Dalnovik.Security.License;
using Dalnovik.SetupAssistant.License;

namespace Dalnovik.Adx
{
    // The licence's type; namespace Dalnovik's own LicenseType would otherwise be found first.
    using LicenseType = Dalnovik.Security.License.LicenseType;

    internal class LicenseManager
    {
        private static LicenseManager _instance;

        public LicenseManager()
        {
            try
            {
                // If loading throws, License keeps its default null, and IsLicenseValid treats
                // that as unlicensed.
                License = LicenseHandler.LoadLicense("CaltafenGpUpdatePro");
            }
            catch (LicenseMissingException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        public string ErrorMessage { get; private set; }

        public LicenseBase License { get; private set; }

        public static LicenseManager Instance
        {
            // The first read builds the manager and runs the load; every later read returns the
            // same object.
            get { return _instance ?? (_instance = new LicenseManager()); }
        }

        /// <summary>
        /// Missing, Ok and any state not listed fall through to an empty message.
        /// </summary>
        private static string GetLicenseErrorMessage(LicenseState licenseState)
        {
            string message = string.Empty;
            switch (licenseState)
            {
                case LicenseState.Invalid:
                    message = LicenseResources.InvalidLicense;
                    break;
                case LicenseState.UnLicensed:
                    message = LicenseResources.UnLicensed;
                    break;
                case LicenseState.Expired:
                    message = LicenseResources.TrialExpired;
                    break;
            }
            return message;
        }

        /// <summary>
        /// The checks run in order. A null licence fails with UnLicensed, and a Free licence fails
        /// whatever its state. Any other non-Trial licence fails when its state is not Ok. A Trial
        /// licence passes whatever state it reports. For example, a non-Trial licence in state
        /// Expired gives false with the TrialExpired text, and an Ok licence leaves the reason
        /// empty and gives true.
        /// </summary>
        public bool IsLicenseValid(out string reason)
        {
            bool isValid = true;
            reason = string.Empty;

            // A missing licence counts as Missing.
            var licenseState = License == null ? LicenseState.Missing : License.GetLicenseState();

            if (License == null)
            {
                reason = LicenseResources.UnLicensed;
                isValid = false;
            }
            else if (License.LicenseType == LicenseType.Free)
            {
                reason = LicenseResources.FreeLicense;
                isValid = false;
            }
            else if (licenseState != LicenseState.Ok && License.LicenseType != LicenseType.Trial)
            {
                reason = GetLicenseErrorMessage(licenseState);
                isValid = false;
            }
            return isValid;
        }
    }
}
