/*
 * Shows a product's license state to the view and lets the user load a new license file. The
 * header and summary text are computed from Product.License on every read, so after a successful
 * UpdateLicense, AddUpdateLicense raises change notifications for them. The boolean properties
 * forward straight to the product, and no change notifications are raised for them.
 */
using System;
using System.Windows.Input;

using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class LicenseVM : ViewModelBase
    {
        private readonly Product _product;

        public LicenseVM(Product product)
        {
            _product = product;
        }

        private ILicenseInfo License { get { return _product.License; } }

        /// <summary>
        /// The checks run in order. A product that needs no license gets an empty header. A missing
        /// license gets the prompt. Otherwise the header depends on whether the license has
        /// expired.
        /// </summary>
        public string LicenseStateHeader
        {
            get
            {
                if (!_product.RequiresLicense)
                    return string.Empty;
                if (License.IsMissing)
                    return "License required, click below to add the license.";
                return !License.IsExpired ? "Licensed to:" : "License expired";
            }
        }

        /// <summary>
        /// Expiry is checked before absence, and the summary is empty for products that need no
        /// license. A trial adds its end date. A full license adds the seat count only when it is
        /// nonzero, for example the customer name followed by ", 25 seats".
        /// </summary>
        public string LicenseSummary
        {
            get
            {
                if (_product.RequiresLicense)
                {
                    if (License.IsExpired)
                        return "Trial ended " + License.TrialValidTo.ToShortDateString();
                    if (License.IsMissing)
                        return string.Empty;

                    string summary = License.CustomerName;
                    if (License.IsTrial)
                    {
                        summary += ", expires " + License.TrialValidTo.ToShortDateString();
                    }
                    else if (License.NumberOfSeats != 0)
                    {
                        summary += ", " + License.NumberOfSeats + " seats";
                    }
                    return summary;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public bool HasValidLicense
        {
            get { return _product.HasValidLicense; }
        }

        public bool LicenseMissing
        {
            get { return License == null || License.IsMissing; }
        }

        public bool RequiresLicense
        {
            get { return _product.RequiresLicense; }
        }

        public bool IsFree
        {
            get { return !RequiresLicense; }
        }

        public ICommand UpdateLicenseCommand
        {
            get
            {
                // A new command is created on each read. It is enabled only while the product
                // requires a license.
                return new RelayCommand(x => AddUpdateLicense(), x => _product.RequiresLicense);
            }
        }

        /// <summary>
        /// A null or empty file name from the prompt does nothing. An ArgumentException is reported
        /// as an invalid file, and a license exception is reported with its license state. The
        /// change notifications are raised only after a successful update.
        /// </summary>
        private void AddUpdateLicense()
        {
            string file = VMServices.AskForFileName("Text files (*.txt)|*.txt|All files (*.*)|*.*");
            if (!string.IsNullOrEmpty(file))
            {
                try
                {
                    _product.UpdateLicense(file);
                    OnPropertyChanged("LicenseSummary");
                    OnPropertyChanged("LicenseStateHeader");
                }
                catch (ArgumentException)
                {
                    VMServices.DisplayError("The specified license file is not valid", "License Error");
                }
                catch (SetupCaltafenLicenseException ex)
                {
                    VMServices.DisplayError("This license cannot be added. License state = " + ex.LicenseState,
                                            "License Error");
                }
            }
        }
    }
}
