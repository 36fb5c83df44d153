/*
 * Base for dialog data that validates input and writes it into a step.
 */
using Dalnovik.DependencyManagement;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
	public abstract class DialogData : NotifyObjectBase
	{
		public abstract bool Validate(out string message);
		
		public abstract void SetUserInput(StepBase stepCommand);

		public virtual void BeginEdit()
		{}
	}
}
