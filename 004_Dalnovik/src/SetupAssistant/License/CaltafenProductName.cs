namespace Dalnovik.SetupAssistant.License
{
    /// <summary>
    /// Class CaltafenProductName.
    /// </summary>
    public class CaltafenProductName
    {
        /// <summary>
        /// The caltafen gp update pro
        /// </summary>
        public const string CaltafenGpUpdatePro = "CaltafenGpUpdatePro";
        /// <summary>
        /// The caltafen gp update
        /// </summary>
        public const string CaltafenGpUpdate = "CaltafenGpUpdate";
        /// <summary>
        /// The spex
        /// </summary>
        public const string Spex = "Spex";
        /// <summary>
        /// The caltafen self service portal
        /// </summary>
        public const string CaltafenSelfServicePortal = "CaltafenSelfServicePortal";
        /// <summary>
        /// The caltafen deploy
        /// </summary>
        public const string CaltafenDeploy = "CaltafenDeploy";
        /// <summary>
        /// The caltafen os deploy
        /// </summary>
        public const string CaltafenOSDeploy = "CaltafenOSDeploy";
        /// <summary>
        /// The caltafen inventory
        /// </summary>
        public const string CaltafenInventory = "CaltafenInventory";
        /// <summary>
        /// The caltafen reporting
        /// </summary>
        public const string CaltafenReporting = "CaltafenReporting";
        /// <summary>
        /// The caltafen password reset
        /// </summary>
        public const string CaltafenPasswordReset = "CaltafenPasswordReset";
        /// <summary>
        /// The caltafen password policy
        /// </summary>
        public const string CaltafenPasswordPolicy = "CaltafenPasswordPolicy";
        /// <summary>
        /// The test product
        /// </summary>
        public const string TestProduct = "TestProduct";
    }
}
