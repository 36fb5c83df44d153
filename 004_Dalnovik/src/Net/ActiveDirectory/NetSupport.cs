namespace Dalnovik.Net.ActiveDirectory {
    using System;
    using System.Management;
    using System.DirectoryServices;
    using System.Text;
    using Dalnovik.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Provides methods and properties for querying the forests and get information about FSMO roles.
    /// </summary>
    /// <example>
    /// Retrieve the schema master for the current forest:
    /// <code>
    /// Dalnovik.Net.ActiveDirectory.Forest f = new Dalnovik.Net.ActiveDirectory.Forest();
    /// Console.WriteLine("Your schema master is: {0}",f.SchemaMaster);
    /// </code>
    /// </example>
    public class Forest {
        /// <summary>
        /// Determines the supported forest modes
        /// </summary>
        public enum ForestModes { 
            /// <summary>
            /// Forest uses Windows 2000 forest functionality
            /// </summary>
            Windows2000, 
            /// <summary>
            /// Forest uses Windows Server 2003 Interim forest functionality
            /// </summary>
            Windows2003Interim, 
            /// <summary>
            /// Forest uses Windows Server 2003 forest functionality
            /// </summary>
            Windows2003, 
            /// <summary>
            /// Forest version is determined to another value then expected.
            /// </summary>
            Unknown };

        /// <summary>
        /// Gets the value for the current schema master.
        /// </summary>
        /// <value>Fully qualified domain name of the current schema master.</value>
        public string SchemaMaster {
            // Each read queries the directory again; the value is not cached, so a role transfer
            // shows up on the next call.
            get {
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
                // rootDomainNamingContext names the forest root domain, so the schema container is
                // found from any domain in the forest.
                DirectoryEntry schemaMasterEntry = new DirectoryEntry("LDAP://CN=Schema, CN=Configuration, " + rootDSE.Properties["rootDomainNamingContext"].Value);
                // fsmoRoleOwner holds the distinguished name of the NTDS Settings object of the
                // role holder, not the server itself.
                schemaMasterEntry = new DirectoryEntry("LDAP://" + schemaMasterEntry.Properties["fsmoRoleOwner"].Value);
                // The NTDS Settings object sits under the server object, and that parent carries
                // dNSHostName. A missing value makes the [0] index throw.
                string schemaMaster = (string)schemaMasterEntry.Parent.Properties["dNSHostName"][0];
                return schemaMaster;
            }
        }

        /// <summary>
        /// Gets the value for the current domain naming master.
        /// </summary>
        /// <value>Fully qualified domain name of the current domain naming master.</value>
        public string DomainNamingMaster {
            get {
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
                // The domain naming role is held on the Partitions container, so the same lookup
                // pattern as the schema master is used against it.
                DirectoryEntry namingMasterEntry = new DirectoryEntry("LDAP://CN=Partitions, CN=Configuration, " + rootDSE.Properties["rootDomainNamingContext"].Value);
                namingMasterEntry = new DirectoryEntry("LDAP://" + namingMasterEntry.Properties["fsmoRoleOwner"].Value);
                string namingMaster = (string)namingMasterEntry.Parent.Properties["dNSHostName"][0];
                return namingMaster;
            }
        }

        /// <summary>
        /// Gets the value for the current forest mode.
        /// </summary>
        /// <value>The current forest mode.</value>
        public ForestModes ForestMode {
            // Reads msDS-Behavior-Version from the Partitions container, which holds the
            // forest-wide functional level.
            get {
                ForestModes forestmode;
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
                DirectoryEntry namingMasterEntry = new DirectoryEntry("LDAP://CN=Partitions, CN=Configuration, " + rootDSE.Properties["rootDomainNamingContext"].Value);
                
                int ForestValue;
                // A forest at the lowest level may not carry the attribute. Any failure here,
                // whether a missing value, a failed bind or a bad cast, is treated as 0.
                try {
                    ForestValue = (int)namingMasterEntry.Properties["msDS-Behavior-Version"][0];
                } catch {
                    ForestValue = 0;
                }

                // Only 0, 1 and 2 have names in ForestModes. Any higher level falls through to
                // Unknown rather than throwing.
                switch (ForestValue) {
                    case 0:
                        forestmode = ForestModes.Windows2000;
                        break;
                    case 1:
                        forestmode = ForestModes.Windows2003Interim;
                        break;
                    case 2:
                        forestmode = ForestModes.Windows2003;
                        break;
                    default:
                        forestmode = ForestModes.Unknown;
                        break;
                }
                return forestmode;
            }
        }
    }

    /// <summary>
    /// Provides name translation using IADSnameTranslate. Helper class is needed to get the user's domain.
    /// </summary>
    public class NameTranslate {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned failure. It must
        /// be read before any other interop call.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int TranslateName(
            string lpAccountName,
            NameFormat AccountNameFormat,
            NameFormat DesiredNameFormat,
            StringBuilder lpTranslatedName,
            ref int nSize);

        /// <summary>
        /// All members are static, so no instance is ever created.
        /// </summary>
        private NameTranslate() {}

        /// <summary>
        /// Translates the name from one format to another using IADSnameTranslate
        /// </summary>
        /// <param name="nameToTranslate">String to translate</param>
        /// <param name="currentFormat">Current format</param>
        /// <param name="desiredFormat">Desired format</param>
        /// <returns>Translated string</returns>
        public static string Translate(string nameToTranslate, NameFormat currentFormat, NameFormat desiredFormat) {
            Tracer.LogEntrance(nameToTranslate, currentFormat, desiredFormat);
            
            // This is the first-guess buffer size in characters. nSize is passed by reference and
            // comes back holding the size the call needs.
            int resultSize = 1024;
            StringBuilder result = new StringBuilder(resultSize);

            int res = TranslateName(nameToTranslate, currentFormat, desiredFormat, result, ref resultSize);

            // TranslateName returns 1 on success; any other value is handled as a failure.
            if (res != 1) {
                int iError = Marshal.GetLastWin32Error();
                // Error 122 means the buffer was too small. resultSize now holds the required
                // length, so the buffer is grown to that size and the call is made once more.
                if (iError == 122) {
                    // Capacity must be raised before the retry; otherwise the marshaled buffer
                    // stays 1024 characters and the second call fails the same way.
                    result.Capacity = resultSize;
                    res = TranslateName(nameToTranslate, currentFormat, desiredFormat, result, ref resultSize);
                    // A second failure is not retried and is thrown with the error code from that
                    // call.
                    if (res != 1) {
                        iError = Marshal.GetLastWin32Error();
                        System.ComponentModel.Win32Exception ex = new System.ComponentModel.Win32Exception(iError);
                        Tracer.LogExit(ex);
                        throw ex;
                    }
                } else {
                    // Other errors, such as a name that cannot be found or a bad format, surface
                    // as Win32Exception with the native code.
                    System.ComponentModel.Win32Exception ex = new System.ComponentModel.Win32Exception(iError);
                    Tracer.LogExit(ex);
                    throw ex;
                }
            }
            string returnString = result.ToString();
            Tracer.LogExit(returnString);
            return returnString;
        }
    }

    /// <summary>
    /// Logical representation of the company related structure in Active Directory. 
    /// </summary>
    /// <remarks>The "Program Data" object is used to store product information. Information stored
    /// in Program Data has proven to be safest place without affecting AD functionality. Program Data is a native, but
    /// hidden object the default AD. The object has been there since Windows 2000.
    /// To create a new product entry, call <strong>CreateProductContainer</strong>.</remarks>
    public class ProgramData
    {
        /// <summary>
        /// This is the common name of the shared container under Program Data. Every product
        /// container is created beneath it.
        /// </summary>
        private const string companyName = "Special Operations Software";
        private readonly string productName;
        private const string containerClassName = "Container";

        /// <summary>
        /// Represents a new product. 
        /// </summary>
        /// <param name="productName">The name of the product to lookup and/or create.</param>
        public ProgramData(string productName)
        {
            this.productName = productName;
        }

        /// <summary>
        /// Returns a <see cref="DirectoryEntry"/> for the company container, if it exists.
        /// </summary>
        /// <returns></returns>
        internal static DirectoryEntry GetCompanyContainer()
        {
            Tracer.LogEntrance();
            DirectoryEntry container = null;

            // defaultNamingContext is the domain of the bound server, so all containers are per
            // domain, not per forest.
            using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://RootDSE"))
            {
                string ldapPath = "LDAP://CN=Program Data," + rootEntry.Properties["defaultNamingContext"].Value;

                using (DirectoryEntry en = new DirectoryEntry(ldapPath))
                {
                    // Children.Find throws when the child does not exist. The exception is
                    // swallowed so that absence is reported as null.
                    try
                    {
                        container = en.Children.Find("CN=" + companyName, containerClassName);
                    }
                    catch
                    {
                    }
                }
            }
            // The caller receives a live entry and is responsible for disposing it; null means the
            // container is absent or could not be read.
            Tracer.LogExit(container);
            return container;
        }

        /// <summary>
        /// Returns the root "Program Data" DirectoryEntry object, creating it if it doesn't exist.
        /// </summary>
        /// <returns></returns>
        private static DirectoryEntry GetProgramDataContainer()
        {
            Tracer.LogEntrance();
            DirectoryEntry container = null;

            using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://RootDSE"))
            {
                DirectoryEntry en = new DirectoryEntry("LDAP://" + rootEntry.Properties["defaultNamingContext"].Value);

                // first, lets try to locate the "Program Data" container
                try
                {
                    // Find throws if Program Data is absent; the exception leaves container null,
                    // and the container is then created below.
                    container = en.Children.Find("CN=Program Data", containerClassName);
                }
                catch
                {
                }

                // if the Program Data container doesn't exist, create it
                if (container == null)
                {
                    // Add only stages the object; CommitChanges writes it to the directory and
                    // needs create rights on the domain root.
                    container = en.Children.Add("CN=Program Data", containerClassName);
                    container.CommitChanges();
                }
            }
            Tracer.LogExit(container);
            return container;
        }

        /// <summary>
        /// Creates the main data store container if it doesn't already exist
        /// </summary>
        private static void CreateCompanyContainer()
        {
            Tracer.LogEntrance();
            // first, lets try to locate the base container
            using (DirectoryEntry dirContainer = GetCompanyContainer())
            {
                // if the main company container doesn't exist, create it
                if (dirContainer == null)
                {
                    using (DirectoryEntry programDataContainer = GetProgramDataContainer())
                    {
                        using (DirectoryEntry productContainer = programDataContainer.Children.Add("CN=" + companyName, containerClassName))
                        {
                            // The object is committed first so that it exists in the directory.
                            // The description is then written in a second commit.
                            productContainer.CommitChanges();
                            productContainer.Properties["description"].Add("Data store for " + companyName + " applications");
                            productContainer.CommitChanges();
                        }
                    }
                }
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates a product container for current product if it doesn't already exist.
        /// The container is a <see cref="DirectoryEntry"/>.
        /// </summary>
        /// <param name="description">The product description; Will be ignored if product container exists.</param>
        public void CreateProductContainer(string description)
        {
            Tracer.LogEntrance(description);
            
            // get base container
            CreateCompanyContainer();

            // try to locate the product's container
            DirectoryEntry container = GetProductDataContainer();

            // create entry if it doesn't exist
            if (container == null)
            {
                using (DirectoryEntry dirBaseContainer = GetCompanyContainer())
                {
                    // RDN attribute names are case-insensitive in LDAP, so "cn=" matches the "CN="
                    // used by the lookups.
                    using (DirectoryEntry productContainer = dirBaseContainer.Children.Add("cn=" + productName, containerClassName))
                    {
                        productContainer.CommitChanges();
                        productContainer.Properties["description"].Add(description);
                        productContainer.CommitChanges();
                    }
                }
            }
            Tracer.LogExit();
            return;
        }

        /// <summary>
        /// Returns a <see cref="DirectoryEntry"/> to the product's container.
        /// </summary>
        /// <returns></returns>
        internal DirectoryEntry GetProductDataContainer()
        {
            Tracer.LogEntrance();
            DirectoryEntry container = null;
            using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://RootDSE"))
            {
                // The full path is built directly instead of walking down from the domain root. If
                // the company container is missing, the bind or Find throws and null is returned.
                string ldapPath = string.Format("LDAP://CN={0},CN=Program Data,{1}",
                                                companyName, rootEntry.Properties["defaultNamingContext"].Value);

                using (DirectoryEntry en = new DirectoryEntry(ldapPath))
                {
                    // first, lets try to locate the product's container
                    try
                    {
                        container = en.Children.Find("CN=" + productName, containerClassName);
                    }
                    catch
                    {
                    }
                }
            }
            Tracer.LogExit(container);
            return container;
        }
    }
}
