/*
 * Wraps a Component for display, with one StepGroupVM per model group. The first step flagged as
 * final, searched in group and step order, drives the component's state: its state changes and its
 * execution are forwarded into ComponentState. A Completed execution also sets IsCompleted and
 * raises ComponentCompleted. Commands forward to the model (revalidation, help file) or to the
 * parent ProductVM to make this component active. Each property setter raises change notification
 * only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.ViewModel
{
	internal class ComponentVM : ViewModelBase
	{
		private readonly Component _component;
		private readonly ProductVM _parentProduct;
		private readonly List<StepGroupVM> _stepGroups;
		private StepState _componentState;
		private StepVM _finalStep;
		private bool _isActive;
		private bool _isSkipped;
		private Visibility _isVisible = Visibility.Collapsed;

		public ComponentVM(Component component, ProductVM parentProduct)
		{
			_component = component;
			_parentProduct = parentProduct;
			_stepGroups = new List<StepGroupVM>();
			ComponentState = StepState.NotReady;
			StepGroupVM vm;

			foreach (var group in component.Groups)
			{
				vm = new StepGroupVM(group);
				_stepGroups.Add(vm);
			}

			// With no final step, nothing updates ComponentState after construction and
			// ComponentCompleted is never raised.
			if (FinalStep != null)
			{
				FinalStep.Item.StepStateChanged += Item_StepStateChanged;
				FinalStep.Item.StepExecuted += FinalStep_Executed;
			}
		}

		public bool IsCompleted { get; private set; }

		public StepVM FinalStep
		{
			// A found step is cached; a null result is not, so every access repeats the search.
			get { return _finalStep ?? (_finalStep = GetFinalStep); }
		}

		private StepVM GetFinalStep
		{
			get
			{
				// The first final step found wins, so group order and step order decide which step
				// is used.
				foreach (var group in _stepGroups)
				{
					foreach (var step in group.ComponentSteps)
					{
						if (step.IsFinalStep)
						{
							return step;
						}
					}
				}

				return null;
			}
		}

		public string ReadMoreFile { get { return Item.ReadMoreFile; } }

		public ICommand DisplayHelpCommand
		{
			// Each read builds a new command; it can execute only while the model reports a valid
			// read-more link.
			get { return new RelayCommand(x => VMServices.DisplayHelp(ReadMoreFile), x => Item.HasValidReadMoreLink); }
		}

		public ReadOnlyCollection<StepGroupVM> ComponentStepGroups { get { return _stepGroups.AsReadOnly(); } }

		public Component Item { get { return _component; } }

		public StepState ComponentState
		{
			get { return _componentState; }

			set
			{
				if (value != _componentState)
				{
					_componentState = value;
					OnPropertyChanged("ComponentState");

				}
			}
		}

		public bool IsSkipped
		{
			get { return _isSkipped; }

			set
			{
				if (value != _isSkipped)
				{
					_isSkipped = value;
					OnPropertyChanged("IsSkipped");
				}
			}
		}

		public bool IsActive
		{
			get { return _isActive; }

			set
			{
				if (value != _isActive)
				{
					_isActive = value;
					OnPropertyChanged("IsActive");
				}
			}
		}

		public ICommand RefreshCommand
		{
			get { return new RelayCommand(x => Item.ValidateSteps()); }
		}

		public ICommand ActivateComponentCommand
		{
			get { return new RelayCommand(x => _parentProduct.SetActiveComponent(this)); }
		}

		public Visibility IsVisible
		{
			get { return _isVisible; }
			set
			{
				if (value != _isVisible)
				{
					_isVisible = value;
					OnPropertyChanged("IsVisible");
				}
			}
		}

		private void Item_StepStateChanged(object sender, StepStateChangedEventArgs e)
		{
			// The final step's Ready is shown as NotReady, so the component looks ready only after
			// execution. Every other state passes through unchanged.
			ComponentState = e.StepState == StepState.Ready ? StepState.NotReady : e.StepState;
		}

		private void FinalStep_Executed(object sender, StepStateChangedEventArgs e)
		{
			ComponentState = e.StepState;

			// Other execution results only update ComponentState and leave IsCompleted as it was.
			if (e.StepState == StepState.Completed)
			{
				IsCompleted = true;

				if (ComponentCompleted != null)
				{
					// Raised once per Completed execution of the final step, so repeated
					// executions raise it again.
					ComponentCompleted(this, new EventArgs());
				}
			}
		}

		public event EventHandler<EventArgs> ComponentCompleted;
	}
}
