using System.IO;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for an existing share, kept as a UNC path in the input property Share.
    /// </summary>
    [StepCommand(StepType.SelectShare)]
    public class SelectShareCommand : StepBase
    {
        public SelectShareCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string Share
        {
            get { return GetInputProperty("Share"); }
            set { InputProperties["Share"] = value; }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done when a share is chosen and can be reached.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(Share) && Directory.Exists(Share);
        }
    }
}
