/*
 * Runs the license step of setup: it loads the current license from directory storage, shows its
 * state, and lets the user pick a license file to install or update. InstallLicense and
 * UpdateLicense both go through AddLicense, which validates the chosen file and saves it to
 * directory storage. AddLicense always ends in CheckLicense, which reloads the license from
 * directory storage before the base step refreshes. The License property and the step's Enabled
 * flag are the state these methods share with the base class.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Dalnovik.Gui;
using System.Globalization;
using Dalnovik.Exceptions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Dalnovik.License;

namespace Dalnovik.SetupAssistant
{
    public class CaltafenRemoteAdminLicenseHandler : LicenseStepBase
    {
        public CaltafenRemoteAdminLicenseHandler(string licenseIcon, string productId, string productName)
            : base(licenseIcon)
        {
            LicensedProductName = productName;
            LicensedProductId = productId;
        }

        /// <summary>
        /// Reloads the license from directory storage into License; a COM failure disables the step
        /// and shows the error instead.
        /// </summary>
        protected internal override void CheckLicense()
        {
            try
            {
                ADLicensePersistance persisteringService = new ADLicensePersistance();
                CaltafenRemoteAdminLicense license = new CaltafenRemoteAdminLicense(persisteringService, "Dalnovik.SetupAssistant.License.LicenseResources");
                License = license;
            }
            catch (COMException ex)
            {
                // Appends the COM error code as eight uppercase hex digits, so an ErrorCode of -1
                // shows as "(FFFFFFFF)".
                string errorText = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", ex.Message, ex.ErrorCode.ToString("X8", CultureInfo.InvariantCulture));
                // Line breaks from the COM message are stripped so the error text stays on one
                // line.
                errorText = errorText.Replace("\n", string.Empty);
                errorText = errorText.Replace("\r", string.Empty);
                Enabled = false;
                SetLicenseInformation(errorText);
                // Returning here skips base.CheckLicense, so the base step never evaluates a
                // license it could not load.
                return;
            }
            catch (LicenseMissingException)
            {
            }

            // A LicenseMissingException is swallowed above, so the base check still runs with
            // whatever License held before.
            base.CheckLicense();
        }

        protected internal override string GetLicenseInformation()
        {
            // Index 0 is the line break, so the text shows three lines: state message, customer
            // name, then license key.
            string licenseInformation = string.Format(CultureInfo.InvariantCulture,"{1}{0}{2}{0}{3}", Environment.NewLine, License.LicenseStateMessage, License.CustomerName, License.LicenseKey);
            return licenseInformation;
        }

        protected override void InstallLicense()
        {
            // Always overwrite
            AddLicense();

            base.InstallLicense();
        }

        protected override void UpdateLicense()
        {
            // UpdateLicense uses the same file selection as InstallLicense, so an update replaces
            // the stored license outright.
            AddLicense();
            base.UpdateLicense();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void AddLicense()
        {
            // Cancelling the dialog skips all loading and saving, but CheckLicense still runs at
            // the end.
            OpenFileDialog selectLicenseFileDialog = new OpenFileDialog();
            selectLicenseFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            selectLicenseFileDialog.Multiselect = false;
            if (selectLicenseFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The user might be selecting an ANSI or UTF-8
                    IniFileLicensePersistance iniFilePersistance = new IniFileLicensePersistance(selectLicenseFileDialog.FileName);
                    CaltafenRemoteAdminLicense newLicense = new CaltafenRemoteAdminLicense(iniFilePersistance, "Dalnovik.SetupAssistant.License.LicenseResources");
                    // A file that fails validation is retried once after being re-encoded, rather
                    // than rejected at once.
                    if (!newLicense.IsValid())
                    {
                        // Maybe ANSI encoded. Open, convert to unicode, create new temp file and then load the license from the file
                        string textContent = File.ReadAllText(selectLicenseFileDialog.FileName, System.Text.Encoding.UTF8);
                        // The file is read as UTF-8 and rewritten as UTF-16 into a new temporary
                        // file, and that copy is parsed again.
                        string tempFile = Path.GetTempFileName();
                        File.WriteAllText(tempFile, textContent, System.Text.Encoding.Unicode);
                        iniFilePersistance = new IniFileLicensePersistance(tempFile);
                        newLicense = new CaltafenRemoteAdminLicense(iniFilePersistance, "Dalnovik.SetupAssistant.License.LicenseResources");
                    }

                    // Only a license valid after one of the two reads reaches directory storage;
                    // otherwise its state message is shown.
                    if (!newLicense.IsValid())
                    {
                        ErrorDialog.DisplayError(newLicense.LicenseStateMessage);
                    }
                    else
                    {
                        ADLicensePersistance persisteringService = new ADLicensePersistance();
                        // Saving to directory storage can throw UnauthorizedAccessException, which
                        // is reported as missing domain admin rights.
                        newLicense.Save(persisteringService);
                        License = newLicense;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    ErrorDialog.DisplayError(null, ex, "Error adding/updating license.\nYou have to be a Domain Admin to add/update the license");
                }
                catch (LicenseMissingException)
                {
                    string errorText = "Invalid license file: " + selectLicenseFileDialog.FileName;
                    ErrorDialog.DisplayError(errorText);
                }
                catch (Exception ex)
                {
                    ErrorDialog.DisplayError(ex);
                }
            }

            // Reloads from directory storage, so License ends up matching what is actually stored,
            // whatever happened above.
            CheckLicense();
        }
    }
}
