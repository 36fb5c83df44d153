using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for the web site to install into; the choice is kept in the input properties Url,
    /// SSLUrl, SiteName and Protocol.
    /// </summary>
    [StepCommand(StepType.SelectWebsite)]
    public class SelectWebsiteCommand : StepBase
    {
        public SelectWebsiteCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once a site has been chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(GetInputProperty("Url"));
        }
    }
}
