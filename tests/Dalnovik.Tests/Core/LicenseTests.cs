/*
 * Checks licence state using keys that never validate, by writing the stored licence properties
 * and a trial start time straight into the local machine registry before each load. StoreLicense
 * clears the product's key tree and can save new properties; StoreTrialStart sets or removes the
 * trial start value as DateTime ticks. LoadLicense then reads both, so each test writes them
 * first.
 */
using System;
using System.Collections.Generic;
using Dalnovik.Security.License;
using Dalnovik.SetupAssistant.License;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Core
{
    /// <summary>
    /// The licence state rules that need no valid key, on the Deploy licence and the data stored for it.
    /// One class, so the tests that share its registry keys never run at the same time.
    /// </summary>
    public class LicenseTests
    {
        private const string ProductName = "Caltafen Deploy";

        private static void StoreLicense(Dictionary<string, string> properties)
        {
            // Passing false lets the delete pass when the tree does not exist yet, as on a first
            // run; null properties leave the product with no stored licence.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Dalnovik\" + ProductName, false);
            if (properties != null)
                new RegistryLicensePersistence().SaveProperties(ProductName, string.Empty, properties);
        }

        private static void StoreTrialStart(int? daysAgo)
        {
            // CreateSubKey opens the key if it already exists, so repeated runs overwrite the same
            // value.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Internal"))
            {
                if (daysAgo == null)
                    key.DeleteValue("MSServicePackReinstallFlag", false);
                else
                    key.SetValue("MSServicePackReinstallFlag", DateTime.Now.AddDays(-daysAgo.Value).Ticks.ToString());
            }
        }

        [Fact]
        public void AStoredLicenseWithAWrongKeyIsInvalidAndKeepsItsStoredTrialDate()
        {
            StoreLicense(new Dictionary<string, string>
            {
                { "CustomerName", "Contoso" }, { "LicenseKey", "AAAA-BBBB-CCCC-DDDD-EEEE" }, { "LicenseType", "Trial" },
                { "NumberOfSeats", "50" }, { "TrialValidTo", DateTime.Today.AddDays(10).ToString("yyyyMMdd") }
            });
            // The trial started a day ago, yet the expected 10 days come from the stored
            // TrialValidTo, which is ten days ahead.
            StoreTrialStart(1);

            var license = (CaltafenDeployLicense)LicenseHandler.LoadLicense(CaltafenProductName.CaltafenDeploy);

            Assert.Equal(LicenseState.Invalid, license.GetLicenseState());
            Assert.False(license.HasValidLicense);
            Assert.Equal(10, license.DaysToTrialExpiration);
        }

        /// <summary>
        /// The expectations assume a 20-day trial counted from the stored start: 5 days ago leaves
        /// 15, 25 days ago leaves -5 and no valid licence, and no stored start leaves the full 20.
        /// </summary>
        [Theory]
        [InlineData(null, 20, true)]
        [InlineData(5, 15, true)]
        [InlineData(25, -5, false)]
        public void WithoutALicenseTheTrialCountsFromItsFirstUse(int? trialStartedDaysAgo, int daysLeft, bool valid)
        {
            StoreLicense(null);
            StoreTrialStart(trialStartedDaysAgo);

            var license = (CaltafenDeployLicense)LicenseHandler.LoadLicense(CaltafenProductName.CaltafenOSDeploy);

            Assert.Equal(LicenseState.Missing, license.GetLicenseState());
            Assert.Equal(valid, license.HasValidLicense);
            Assert.Equal(daysLeft, license.TrialDaysRemaining());
        }
    }
}
