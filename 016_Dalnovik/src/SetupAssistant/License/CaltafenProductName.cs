/*
 * String identifiers passed to LicenseHandler to choose a license class. Only some of them map to
 * a class there; the rest make LicenseHandler return null.
 */
namespace Dalnovik.SetupAssistant.License
{
    public class CaltafenProductName
    {
        public const string CaltafenGpUpdatePro = "CaltafenGpUpdatePro";
        public const string CaltafenGpUpdate = "CaltafenGpUpdate";
        public const string Spex = "Spex";
        public const string CaltafenSelfServicePortal = "CaltafenSelfServicePortal";
        /// <summary>
        /// CaltafenDeploy and CaltafenOSDeploy both map to the same license class in
        /// LicenseHandler.
        /// </summary>
        public const string CaltafenDeploy = "CaltafenDeploy";
        public const string CaltafenOSDeploy = "CaltafenOSDeploy";
        public const string CaltafenInventory = "CaltafenInventory";
        public const string CaltafenReporting = "CaltafenReporting";
        public const string CaltafenPasswordReset = "CaltafenPasswordReset";
        public const string CaltafenPasswordPolicy = "CaltafenPasswordPolicy";
        public const string TestProduct = "TestProduct";
    }
}
