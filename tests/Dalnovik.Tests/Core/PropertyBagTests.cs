/*
 * Writes licence data through a registry-backed property bag under the current user and reads it
 * back, checking that each saved field returns with its type and that a second save leaves nothing
 * of the first.
 */
using System;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class PropertyBagTests
    {
        [Fact]
        public void LicenseInfoSurvivesTheRegistryPropertyBagRoundTripAndASaveDropsOldProperties()
        {
            var persister = new RegistryPropertyBagPersister(@"HKEY_CURRENT_USER\Software\DalnovikTests\PropertyBag");
            // This first save sets ValidTo and the second leaves it unset, so a null ValidTo after
            // loading shows the save replaced the stored properties rather than merging into them.
            new LicenseInfo { CustomerName = "Old customer", ValidTo = new DateTime(2030, 6, 1) }.Save(persister);

            new LicenseInfo { CustomerName = "Contoso", LicenseKey = "AAAA-BBBB", LicenseType = LicenseType.Trial, NumberOfSeats = 25, TrialValidTo = new DateTime(2031, 1, 31) }.Save(persister);
            var read = LicenseInfo.Load(persister);

            Assert.Equal("Contoso", read.CustomerName);
            Assert.Equal("AAAA-BBBB", read.LicenseKey);
            Assert.Equal(LicenseType.Trial, read.LicenseType);
            Assert.Equal(25, read.NumberOfSeats);
            Assert.Equal(new DateTime(2031, 1, 31), read.TrialValidTo);
            Assert.Null(read.ValidTo);
        }
    }
}
