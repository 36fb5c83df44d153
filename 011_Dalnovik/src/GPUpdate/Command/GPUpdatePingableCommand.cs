using Dalnovik.Adx;

namespace Dalnovik.GPUpdate.Command
{
    /// <summary>
    /// Licence checks gate every command derived from this base, both inside and outside an ADX
    /// shell.
    /// </summary>
    public abstract class GPUpdatePingableCommand : PingableComputerCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GPUpdatePingableCommand"/> class.
        /// </summary>
        /// <param name="logFileName"></param>
        protected GPUpdatePingableCommand(string logFileName) : base(logFileName)
        {
        }

        /// <summary>
        /// Is this command allowed to run outside an ADX shell?
        /// </summary>
        /// <value>Returns TRUE if allowed; FALSE if not.</value>
        public override bool IsAllowedToRunOutsideAdx
        {
            get
            {
                // The reason text is dropped here because the property can only report yes or no.
                string reason;
                return LicenseManager.Instance.IsLicenseValid(out reason);
            }
        }

        /// <summary>
        /// Check if this command is allowed to run.
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public override bool CheckIsAllowedToRun(out string reason)
        {
            // The reason is passed back to the caller so it can be shown when the command is
            // refused.
            return LicenseManager.Instance.IsAllowedToRun(out reason);
        }
    }
}
