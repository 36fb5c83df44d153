/*
 * Base for the non-pinging commands: both run checks ask the shared licence manager, so the
 * licence gates every derived command.
 */
using Dalnovik.Adx;

namespace Dalnovik.GPUpdate.Command
{
    public abstract class GPUpdateProCommand : ComputerCommandBase
    {
        #region Construction

        protected GPUpdateProCommand(string logFileName) : base(logFileName)
        {
        }

        #endregion

        #region Overrides

        public override bool IsAllowedToRunOutsideAdx
        {
            get
            {
                string reason;

                // Only the yes or no answer is needed here, so the reason is thrown away.
                return LicenseManager.Instance.IsLicenseValid(out reason);
            }
        }

        public override bool CheckIsAllowedToRun(out string reason)
        {
            return LicenseManager.Instance.IsLicenseValid(out reason);
        }

        #endregion
    }
}
