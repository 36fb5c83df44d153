using System.Management.Automation;
using Dalnovik.Adx;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// Base for commands that ping the target before acting. Every command deriving from it runs
    /// only under a Trial or Valid licence.
    /// </summary>
    public abstract class RemoteAdminPingableCommand : PingableComputerCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteAdminPingableCommand"/> class.
        /// </summary>
        /// <param name="logFileName">Name of log file.</param>
        protected RemoteAdminPingableCommand(string logFileName)
            : base(logFileName)
        {
        }

        #region ADX parameters

        /// <summary>
        /// The ADX module implements a parameter to the ADX object that will
        /// perform the CheckIsAllowedToRun method, which in our case will
        /// check validity for the license. An object that this method returns false
        /// will not be processed.
        /// </summary>
        /// <returns></returns>
        public override bool CheckIsAllowedToRun(out string reason)
        {
            // The reason is passed on so the caller can show why an object was skipped.
            return LicenseManager.Instance.IsLicenseValid(out reason);
        }

        /// <summary>
        /// Gets a value indicating if this class is allowed to run standalone, 
        /// outside of the Adx module.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is allowed to run outside adx; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsAllowedToRunOutsideAdx
        {
            get
            {
                string reason;
                // This is the same check as CheckIsAllowedToRun. The reason is dropped because
                // this property can only answer yes or no.
                return LicenseManager.Instance.IsLicenseValid(out reason);
            }
        }

        #endregion
    }
}
