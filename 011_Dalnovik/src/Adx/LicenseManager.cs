using System;
using Dalnovik.SetupAssistant.License;
using Dalnovik.Adx.Resources;
using Dalnovik.Exceptions;
using Dalnovik.Security.License;

namespace Dalnovik.Adx
{
    // The licence's type; namespace Dalnovik's own LicenseType would otherwise be found first.
    using LicenseType = Dalnovik.Security.License.LicenseType;

    /// <summary>
    /// Centralized module for taking decisions based on business logic licesning. 
    /// This should not be verified anywhere else in the plugin code than this module.
    /// </summary>
    public class LicenseManager
    {
        public string ErrorMessage { get; private set; }

        public LicenseBase License { get; private set; }

        private static LicenseManager _instance;

        /// <summary>
        /// Created on first access and reused afterwards, so the licence is loaded once for the
        /// shared instance.
        /// </summary>
        public static LicenseManager Instance => _instance ?? (_instance = new LicenseManager());

        /// <summary>
        /// Never throws on a load failure. Any exception leaves License null and keeps its text in
        /// ErrorMessage, and IsLicenseValid then reports the unlicensed reason.
        /// </summary>
        public LicenseManager()
        {
            try
            {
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

        /// <summary>
        /// Inside ADX the licence is not checked and the result is true with an empty reason.
        /// Otherwise the result and reason come from IsLicenseValid.
        /// </summary>
        public bool IsAllowedToRun(out string reason)
        {
            var result = true;
            reason = string.Empty;

            if (!ComputerCommandBase.IsRunningInAdx)
            {
                result = IsLicenseValid(out reason);
            }

            return result;
        }

        /// <summary>
        /// Invalid (a tampered licence) has its own message. Any state not listed gives an empty string.
        /// </summary>
        private static string GetLicenseErrorMessage(LicenseState licenseState)
        {
            var result = string.Empty;

            switch (licenseState)
            {
                case LicenseState.Invalid:
                    result = LicenseResources.InvalidLicense;
                    break;
                case LicenseState.UnLicensed:
                    result = LicenseResources.UnLicensed;
                    break;
                case LicenseState.Expired:
                    result = LicenseResources.TrialExpired;
                    break;
            }

            return result;
        }

        public bool IsLicenseValid(out string reason)
        {
            var result = true;
            reason = string.Empty;
            // A null licence maps to Missing, so GetLicenseState is never called on null.
            var lcState = License == null ? LicenseState.Missing : License.GetLicenseState();

            if (License == null)
            {
                reason = LicenseResources.UnLicensed;
                result = false;
            }
            else if (License.LicenseType == LicenseType.Free)
            {
                reason = LicenseResources.FreeLicense;
                result = false;
            }
            else if (lcState != LicenseState.Ok && License.LicenseType != LicenseType.Trial)
            {
                reason = GetLicenseErrorMessage(lcState);
                result = false;
            }

            return result;
        }
    }
}
