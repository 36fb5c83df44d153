/*
 * Models an installable component as groups of setup steps and keeps each step's enablement and
 * visibility in line with its prerequisites. ValidateSteps must run first. It indexes every step
 * by path, records which steps depend on each path, subscribes to each step's validation event,
 * then validates every command. Each later validation event re-checks every indexed step against
 * the one that changed. Command execution is gated on all prerequisites succeeding, and
 * prerequisites flagged to disappear are hidden once their dependents succeed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Model
{
	public class Component
	{
		private Dictionary<string, Collection<StepBase>> _dependsOnMeSteps; 
		private string _displayName;
		private Dictionary<string, StepBase> _steps;

		public Component()
		{
			Groups = new Collection<StepGroup>();
		}

		public Collection<StepGroup> Groups { get; private set; }

		public string Id { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [license required].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [license required]; otherwise, <c>false</c>.
		/// </value>
		public bool LicenseRequired { get; set; }

		public string DisplayName
		{
			get
			{
				// Falls back to Id when no display name is set, so Id "sql" with an empty display
				// name shows "sql".
				return string.IsNullOrEmpty(_displayName) ? Id : _displayName;
			}
			set { _displayName = value; }
		}

		/// <summary>
		///   Gets or sets the Introduction field of the Readme.
		/// </summary>
		public string Introduction { get; set; }

		/// <summary>
		///   Gets or sets the ShortIntroduction field of the Readme.
		/// </summary>
		public string ShortIntroduction { get; set; }

		/// <summary>
		/// Gets or sets the Read more file.
		/// </summary>
		public string ReadMoreFile { get; set; }

		public bool HasValidReadMoreLink
		{
			get
			{
				var result = false;
				if (!string.IsNullOrEmpty(ReadMoreFile))
				{
					// The read-more file is resolved relative to the application root; an unset
					// name and a missing file both give false.
					var readMoreFile = Path.Combine(Settings.ApplicationRootFolder, ReadMoreFile);
					result = File.Exists(readMoreFile);
				}

				return result;
			}
		}

		public override string ToString()
		{
			return DisplayName;
		}

		public string GetPropertyValue(string stepPath, string propertyName)
		{
			// GetStep returns null for an unknown path, so stepPath must name an existing step; a
			// missing property yields an empty string.
			var step = GetStep(stepPath);
			var propertyValue = string.Empty;
			if (step.InputProperties.ContainsKey(propertyName)) propertyValue = step.InputProperties[propertyName];
			return propertyValue;
		}

		public StepBase GetStep(string stepPath)
		{
			// Paths match case-insensitively, and the first hit is taken across groups in their
			// order.
			var step = (from g in Groups
						from s in g.Steps
						where s.StepPath.Equals(stepPath, StringComparison.OrdinalIgnoreCase)
						select s).FirstOrDefault();

			return step;
		}

		public void UpdateDependencySteps(StepBase stepBase)
		{
			if (stepBase == null) return;

			var stepPath = stepBase.StepPath;
			var stepState = stepBase.StepState;
			var isStepDependentOnOtherSteps = stepBase.DependsOn.Count > 0;

			// Steps that are still working or verifying are ignored, so dependents react to
			// settled states.
			if (stepState != StepState.Working && stepState != StepState.Verifying)
			{
				foreach (var kvp in _steps)
				{
					var dependentStep = kvp.Value;
					HideDependentSteps(stepBase, dependentStep, isStepDependentOnOtherSteps);
					EnableDependentStep(dependentStep, stepPath);
				}
			}
		}


		private void SetupDependencies()
		{
			if (_steps != null)
			{
				foreach (var kvp in _steps)
				{
					// Detaching first stops a repeated ValidateSteps from subscribing the same
					// handler twice.
					kvp.Value.StepValidated -= step_StepValidated;
				}
			}

			_dependsOnMeSteps = new Dictionary<string, Collection<StepBase>>();
			_steps = new Dictionary<string, StepBase>();

			foreach (var group in Groups)
			{
				foreach (var stepBase in group.Steps)
				{
					// Dictionary.Add throws on a duplicate key, so step paths must be unique
					// across all groups.
					_steps.Add(stepBase.StepPath, stepBase);
					stepBase.StepValidated += step_StepValidated;

					foreach (var dependsOn in stepBase.DependsOn)
					{
						if (!_dependsOnMeSteps.ContainsKey(dependsOn.StepPath))
						{
							_dependsOnMeSteps[dependsOn.StepPath] = new Collection<StepBase>();
						}
						_dependsOnMeSteps[dependsOn.StepPath].Add(stepBase);
					}
				}
			}
		}


		private void step_StepValidated(object sender, StepStateChangedEventArgs e)
		{
			var stepBase = sender as StepBase;
			if (stepBase != null) UpdateDependencySteps(stepBase);
		}

		private void EnableDependentStep(StepBase dependentStep, string stepPath)
		{
			// Check if the dependent step depends on the given step.
			var dependsOn = dependentStep.DependsOn.Find(step => step.StepPath == stepPath);
			if (dependentStep.DependsOn.Count > 0 && dependsOn != null)
			{
				// A step is enabled when every prerequisite is in Success, and each prerequisite
				// path must be in _steps or the lookup throws. PropertiesOnly links leave
				// execution rights alone but always trigger revalidation.
				var enabled = dependentStep.DependsOn.All(dependsOn1 => _steps[dependsOn1.StepPath].StepState == StepState.Success);
				if (!dependsOn.PropertiesOnly)
				{
					dependentStep.CommandExecutionAllowed = enabled;
				}
				if (((dependsOn.ValidateOnSuccess) && (enabled)) || dependsOn.PropertiesOnly) dependentStep.ValidateStep();
			}
		}

		private void HideDependentSteps(StepBase stepBase, StepBase dependentStep, bool isStepDependentOnOtherSteps)
		{
			var hideOnSuccess = dependentStep.GetProperty("HideOnDependentStepSuccess", false);
			// Here the roles reverse: dependentStep is a prerequisite of stepBase. If it is
			// flagged, it stays visible while any step depending on it is not yet Success. For
			// example, with A flagged and B depending on A, A is hidden once B succeeds.
			if (isStepDependentOnOtherSteps && stepBase.DependsOn.Exists(on => on.StepPath == dependentStep.StepPath))
			{
				if (hideOnSuccess)
				{
					var visible = false;
					if (_dependsOnMeSteps.ContainsKey(dependentStep.StepPath))
					{
						visible = _dependsOnMeSteps[dependentStep.StepPath].Any(dependsOnMeSteps => dependsOnMeSteps.StepState != StepState.Success);
					}
					dependentStep.IsVisible = visible;
				}
			}
		}

		public void ValidateSteps()
		{
			Tracer.LogEntrance();
			SetupDependencies();
			foreach (var group in Groups)
			{
				foreach (var step in group.Steps)
				{
					step.ValidateCommand();
				}
			}
			Tracer.LogExit();
		}
	}
}
