/*
 * Models a free license with an empty customer, an empty key and no count or dates, so nothing can
 * be generated or validated against. Its product name, description and state message are all
 * empty.
 */
using System;
using Dalnovik.License;

namespace Dalnovik.SetupAssistant.License
{
    using LicenseType = Dalnovik.License.LicenseType;

    public class FreeLicense : Dalnovik.License.LicenseBase
    {
        public FreeLicense()
            : base(string.Empty, LicenseType.Free, null, null, null, string.Empty, null)
        {
        }

        public override string ProductName
        {
            get { return string.Empty; }
        }

        public override string ProductDescription
        {
            get { return string.Empty; }
        }

        public override string LicenseStateMessage
        {
            get { return string.Empty; }
        }

        protected override string GenerateLicenseKey(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo)
        {
            // A free license has no key to derive, so the key stays empty whatever values are
            // passed in.
            return string.Empty;
        }
    }
}
