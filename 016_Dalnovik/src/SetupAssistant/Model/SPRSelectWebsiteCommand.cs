/*
 * Runs the website selection of SelectWebsiteCommand unchanged for its own step type, adding only
 * a public key name.
 */
namespace Dalnovik.SetupAssistant.Model
{
	[StepCommand(StepType.SPRSelectWebsite)]
	public class SPRSelectWebsiteCommand : SelectWebsiteCommand
	{
		public const string UpdateConnectionPointKey = "UpdateConnectionPoint";

		public SPRSelectWebsiteCommand(Component parentComponent, string path)
			: base(parentComponent, path)
		{
		}
	}
}
