/*
 * Adds the ping options that computer commands which ping first have in common.
 */
using System.Management.Automation;

namespace Dalnovik.Adx
{
    public abstract class PingableComputerCommandBase : ComputerCommandBase
    {
        /// <summary>
        /// Used when -PingTimeout is not given.
        /// </summary>
        private int _pingTimeout = 2000;

        protected PingableComputerCommandBase(string logFileName)
            : base(logFileName)
        {
        }

        [AdxUI(ResourceId = "DisplayNameNoPing")]
        [Parameter]
        public SwitchParameter NoPing { get; set; }

        [AdxUI(ResourceId = "DisplayNamePingTimeout")]
        [Parameter]
        public int PingTimeout
        {
            get { return _pingTimeout; }
            set { _pingTimeout = value; }
        }

        [Parameter]
        [AdxUI(Visible = false)]
        public SwitchParameter PassThru { get; set; }
    }
}
