using System.Globalization;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for the mail server, its port and the sender address, kept in the input properties
    /// ServerName, PortNumber and From for the steps that take them as outputs.
    /// </summary>
    [StepCommand(StepType.SmtpConfiguration)]
    public class SmtpConfigurationCommand : StepBase
    {
        public SmtpConfigurationCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string ServerName
        {
            get { return GetInputProperty("ServerName"); }
            set { InputProperties["ServerName"] = value; }
        }

        /// <summary>
        /// -1 while no port is set.
        /// </summary>
        public int PortNumber
        {
            get
            {
                int port;
                return int.TryParse(GetInputProperty("PortNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ? port : -1;
            }
            set { InputProperties["PortNumber"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        public string From
        {
            get { return GetInputProperty("From"); }
            set { InputProperties["From"] = value; }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(ServerName) && !string.IsNullOrEmpty(From) && PortNumber > 0;
        }
    }
}
