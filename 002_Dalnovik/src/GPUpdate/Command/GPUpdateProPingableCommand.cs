/*
 * Same licence gate as the non-pinging base, but for commands whose executors ping the target
 * before acting, so the licence decides whether they may run.
 */
using Dalnovik.Adx;

namespace Dalnovik.GPUpdate.Command
{
    public abstract class GPUpdateProPingableCommand : PingableComputerCommandBase
    {
        #region Construction

        protected GPUpdateProPingableCommand(string logFileName) : base(logFileName)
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
