/*
 * Presents a product's license, loaded by product Id, through ILicenseInfo by mapping its
 * LicenseState and fields to flags and display texts. The license is loaded once when the object
 * is created. UpdateLicense replaces it only when the license loaded from a new file is in the Ok
 * state, and only then saves it.
 */
using System;
using Dalnovik.Diagnostics;
using Dalnovik.Security.License;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.License;

namespace Dalnovik.SetupAssistant
{
    using LicenseType = Dalnovik.Security.License.LicenseType;

    internal class SetupLegacyLicenseInfo : ILicenseInfo
    {
        private readonly Product _product;

        private LicenseBase _license;

        public SetupLegacyLicenseInfo(Product product)
        {
            Tracer.LogEntrance(product);
            _product = product;
            // Loaded once, by product Id; every member below reads this instance until
            // UpdateLicense replaces it.
            _license = LicenseHandler.LoadLicense(_product.Id);
            Tracer.LogExit();

        }

        public bool HasValidLicense
        {
            get
            {
                return _license.GetLicenseState() == LicenseState.Ok;
            }
        }

        public string CustomerName
        {
            get
            {
                return _license.CustomerName;
            }
        }

        public int NumberOfSeats
        {
            get
            {
                // A missing seat count reads as 0.
                return (int)(_license.NumberOfSeats ?? 0);
            }
        }

        public string State
        {
            get
            {
                // With no license loaded, the text is empty.
                if (_license == null)
                    return String.Empty;

                // Missing, UnLicensed and Invalid share one prompt; every other state, Ok
                // included, gives a "Licensed to:" prefix that LicenseSummary completes.
                switch (_license.GetLicenseState())
                {
                    case LicenseState.Expired:
                        return "License expired";

                    case LicenseState.Missing:
                    case LicenseState.UnLicensed:
                    case LicenseState.Invalid:
                        return "License required, click below to add the license.";
                       
                    default:
                        return "Licensed to:";
                }
            }
        }

        public string LicenseSummary
        {
            get
            {
                if (_license == null)
                    return String.Empty;


                switch (_license.GetLicenseState())
                {
                    case LicenseState.Expired:
                        // The Expired case reads TrialValidTo.Value, so this text relies on a
                        // trial end date being set.
                        return "Trial ended " + _license.TrialValidTo.Value.ToShortDateString();

                    case LicenseState.Missing:
                    case LicenseState.Invalid:
                    case LicenseState.UnLicensed:
                        return string.Empty;

                    default:
                        Single size = 0;
                        var retVal = _license.CustomerName;
                        // Seats are appended only for Full licenses whose seat count text parses
                        // as a number; a null count gives an empty string, which fails TryParse.
                        // E.g. 25 seats gives "<customer>, 25 seats".
                        if (_license.LicenseType == LicenseType.Full && Single.TryParse(_license.NumberOfSeats.ToString(), out size))
                        {
                            retVal += ", " + _license.NumberOfSeats + " seats";
                        }

                        // Trial licenses add their end date in the current culture's short date
                        // format.
                        if (_license.LicenseType == LicenseType.Trial)
                        {
                            retVal += ", expires " + _license.TrialValidTo.Value.ToShortDateString();
                        }

                        return retVal;
                }


            }
        }


        public Boolean IsMissing
        {
            get
            {
                LicenseState state = _license.GetLicenseState();
                // These are the same three states that State treats as needing a license.
                return state == LicenseState.Missing || state == LicenseState.Invalid || state == LicenseState.UnLicensed;
            }
        }


        public Boolean IsTrial
        {
            get
            {

                return _license.LicenseType == LicenseType.Trial;
            }
        }

        public Boolean IsExpired
        {
            get
            {
                return _license.GetLicenseState() == LicenseState.Expired;
            }
        }

        public DateTime TrialValidTo
        {
            get
            {
                // A missing trial end date reads as DateTime.MinValue.
                return _license.TrialValidTo ?? DateTime.MinValue;
            }
        }


        public void UpdateLicense(string filePath)
        {
            // Loads the file for the same product Id; any state other than Ok leaves the current
            // license in place, nothing is saved, and the caller gets no result.
            LicenseBase license = LicenseHandler.LoadLicense(_product.Id, filePath);

            LicenseState state = license.GetLicenseState();
            if (state == LicenseState.Ok)
            {
                _license = license;
                _license.Save();
            }
        }
    }
}
