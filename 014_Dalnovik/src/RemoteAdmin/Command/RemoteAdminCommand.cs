using System.Management.Automation;
using Dalnovik.Adx;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// Adx / Powershell base class for Remote Admin. 
    /// Checks for valid license before commands are invoked.
    /// </summary>
    public abstract class RemoteAdminCommand : ComputerCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteAdminCommand"/> class.
        /// </summary>
        /// <param name="logFileName">Name of log file.</param>
        protected RemoteAdminCommand(string logFileName)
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
            // Base for commands that do not ping first, such as Ping itself. The licence rule
            // matches RemoteAdminPingableCommand: only Trial or Valid may run.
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
                // The reason is dropped because this property can only answer yes or no.
                return LicenseManager.Instance.IsLicenseValid(out reason);
            }
        }

        #endregion
    }
}
