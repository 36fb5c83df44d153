using System.Collections.ObjectModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// A product parsed from its XML file: its EULAs, its components and its licence.
    /// </summary>
    public class Product
    {
        private ILicenseInfo _license;

        public Product(string id)
        {
            Id = id;
            Eula = new Collection<Eula>();
            Components = new Collection<Component>();
        }

        public string Id { get; private set; }

        public string DisplayName { get; set; }

        public string ProductVersion { get; set; }

        public bool RequiresLicense { get; set; }

        /// <summary>
        /// Where the licence is kept (an "HKEY…" registry key, a "Sysvol:" path or an INI file);
        /// empty for products whose licence class is known to LicenseHandler.
        /// </summary>
        public string LicenseRoot { get; set; }

        public string LicenseFileSectionName { get; set; }

        public string LicenseStoreSectionName { get; set; }

        public string ExecuteOnFinishx86 { get; set; }

        public string ExecuteOnFinishx64 { get; set; }

        public string StartPageFile { get; set; }

        public string ProductIcon { get; set; }

        public string Information { get; set; }

        public Collection<Eula> Eula { get; private set; }

        public Collection<Component> Components { get; private set; }

        /// <summary>
        /// Free for a product that needs no licence, the property-bag licence under LicenseRoot when
        /// the product names one, else the product's licence class; read once.
        /// </summary>
        public ILicenseInfo License
        {
            get
            {
                if (_license == null)
                {
                    if (!RequiresLicense)
                    {
                        _license = new FreeSetupLicenseInfo();
                    }
                    else if (!string.IsNullOrEmpty(LicenseRoot))
                    {
                        _license = new SetupLicenseInfo(this);
                    }
                    else
                    {
                        _license = new SetupLegacyLicenseInfo(this);
                    }
                }

                return _license;
            }
        }

        public bool HasValidLicense
        {
            get { return License.HasValidLicense; }
        }

        public void UpdateLicense(string filePath)
        {
            License.UpdateLicense(filePath);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
