using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Dalnovik.SetupAssistant.Steps
{
	/// <summary>
	/// What a product file says about one step of the older Windows Forms assistant: its path, its
	/// attributes (which StepBase copies onto the step control's properties of the same name) and
	/// the paths of the steps it depends on.
	/// </summary>
	public class ComponentStep
	{
		public ComponentStep(string path)
		{
			Path = path;
			Properties = new Dictionary<string, string>();
			DependsOn = new Collection<string>();
		}

		public string Path { get; private set; }

		public Dictionary<string, string> Properties { get; private set; }

		public Collection<string> DependsOn { get; private set; }
	}
}
