/*
 * Builds one step view model for each step in a StepGroup, keeping the model's step order. It
 * picks a specialised view model for SPPSentinelInstallationCommand and SelectMdtVersionCommand
 * steps and a plain StepVM for every other step. Title and visibility are read straight from the
 * group model.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
	internal class StepGroupVM : ViewModelBase
	{
		private readonly List<StepVM> _steps;

		public StepGroupVM(StepGroup group)
		{
			Item = group;
			_steps = new List<StepVM>();
			StepVM stepVm;

			foreach (var step in group.Steps)
			{
				// Type checks run in order, so a step matching neither type falls through to the
				// general StepVM.
				if (step is SPPSentinelInstallationCommand)
				{

					stepVm = new SPPSentinelInstallationVM(step as SPPSentinelInstallationCommand);
				}
				else if (step is SelectMdtVersionCommand)
				{
					stepVm = new SelectMdtVersionVM(step as SelectMdtVersionCommand);
				}
				else
				{
					stepVm = new StepVM(step);
				}
				_steps.Add(stepVm);
			}
		}

		public StepGroup Item { get; set; }

		public ReadOnlyCollection<StepVM> ComponentSteps { get { return _steps.AsReadOnly(); } }

		/// <summary>
		/// Visibility is read from the model on each access.
		/// </summary>
		public bool IsVisible { get { return Item.IsVisible; } }

		public string Title { get { return Item.Title; } }
	}
}
