/*
 * Gates commands on the license: outside ADX a command may run only while LicenseManager reports a
 * valid license, and the allowed-to-run check returns LicenseManager's own answer and reason.
 */
using Dalnovik.Adx;

namespace Dalnovik.GPUpdate.Command
{
    public abstract class GPUpdateCommand : ComputerCommandBase
    {
        protected GPUpdateCommand(string logFileName)
            : base(logFileName)
        {
        }

        public override bool IsAllowedToRunOutsideAdx
        {
            get
            {
                // The reason is discarded, because this property only exposes whether the license
                // is valid.
                string reason;
                return LicenseManager.Instance.IsLicenseValid(out reason);
            }
        }

        public override bool CheckIsAllowedToRun(out string reason)
        {
            return LicenseManager.Instance.IsAllowedToRun(out reason);
        }
    }
}
