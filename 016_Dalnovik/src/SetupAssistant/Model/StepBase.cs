using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Dalnovik.DependencyManagement;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.ModelEnums;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Base of every setup assistant step. ProductParser creates a step through its public
    /// (Component, string) constructor, fills Properties with the step element's attributes, then
    /// the inputs, outputs, dependencies, executes and custom properties, and finally calls
    /// InitializeInstance. Validate tells whether the step's work is done; Execute does it.
    /// </summary>
    public abstract class StepBase : NotifyObjectBase
    {
        private StepState _stepState;
        private string _statusMessage;
        private bool _commandExecutionAllowed = true;
        private bool _commandButtonVisible = true;
        private bool _isVisible = true;
        private bool _isChecked;
        private double _progressValue;
        private bool _isProgressBarVisible;

        protected StepBase(Component parent, string path)
        {
            Parent = parent;
            StepPath = path;
            Properties = new Dictionary<string, string>();
            InputProperties = new Dictionary<string, string>();
            OutputProperties = new Collection<OutputProperty>();
            DependsOn = new List<DependsOn>();
            ExecuteStep = new Collection<StepExecute>();
        }

        /// <summary>
        /// Raised after every validation, with the state it reached; Component updates the steps
        /// that depend on this one from it.
        /// </summary>
        public event EventHandler<StepStateChangedEventArgs> StepValidated;

        public event EventHandler<StepStateChangedEventArgs> StepStateChanged;

        /// <summary>
        /// Raised when ExecuteCommand has run, with the state the step was then validated to, or
        /// Error when the execution failed.
        /// </summary>
        public event EventHandler<StepStateChangedEventArgs> StepExecuted;

        public Component Parent { get; private set; }

        /// <summary>
        /// The absolute path "Product/Component/Section/Step" that DependsOn, Output and Execute
        /// elements name.
        /// </summary>
        public string StepPath { get; private set; }

        /// <summary>
        /// The step element's attributes other than Id and Type, by attribute name.
        /// </summary>
        public Dictionary<string, string> Properties { get; private set; }

        /// <summary>
        /// Starts with the Input properties' prompts by Id; dialogs, answer files and the step
        /// itself replace them with the values entered.
        /// </summary>
        public Dictionary<string, string> InputProperties { get; private set; }

        public Collection<OutputProperty> OutputProperties { get; private set; }

        public List<DependsOn> DependsOn { get; private set; }

        public Collection<StepExecute> ExecuteStep { get; private set; }

        /// <summary>
        /// The whole CustomProperties element as XML, or null when the step has none.
        /// </summary>
        public string CustomProperties { get; set; }

        public string HeaderText
        {
            get { return GetProperty("HeaderText"); }
        }

        public string SuccessText
        {
            get { return GetProperty("SuccessText"); }
        }

        public string WarningText
        {
            get { return GetProperty("WarningText"); }
        }

        public string ErrorText
        {
            get { return GetProperty("ErrorText"); }
        }

        public string RequiresAttentionText
        {
            get { return GetProperty("RequiresAttentionText"); }
        }

        public string CheckBoxText
        {
            get { return GetProperty("CheckBoxText"); }
        }

        public bool IsFinalStep
        {
            get { return GetProperty("IsFinalStep", false); }
        }

        public bool HasValidReadMoreLink
        {
            get
            {
                var readMoreFile = GetProperty("ReadMoreFile");
                return !string.IsNullOrEmpty(readMoreFile) && File.Exists(Path.Combine(Settings.ApplicationRootFolder, readMoreFile));
            }
        }

        public StepState StepState
        {
            get { return _stepState; }
            protected set
            {
                if (value != _stepState)
                {
                    _stepState = value;
                    OnPropertyChanged("StepState");
                    OnStepEvent(StepStateChanged);
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        /// <summary>
        /// Whether the step's action may run now. A step that depends on another for more than
        /// its properties starts locked, and Component unlocks it when those steps succeed.
        /// </summary>
        public bool CommandExecutionAllowed
        {
            get { return _commandExecutionAllowed; }
            set
            {
                _commandExecutionAllowed = value;
                OnPropertyChanged("CommandExecutionAllowed");
            }
        }

        /// <summary>
        /// False for steps that only check something and have no action to offer.
        /// </summary>
        public bool CommandButtonVisible
        {
            get { return _commandButtonVisible; }
            protected set
            {
                _commandButtonVisible = value;
                OnPropertyChanged("CommandButtonVisible");
            }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        [DependsOn("IsVisible")]
        public bool StepVisible
        {
            get { return IsVisible; }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Progress of a running action from 0 to 1.
        /// </summary>
        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// True between StartProgress and EndProgress for steps that use a progress bar.
        /// </summary>
        public bool IsProgressBarVisible
        {
            get { return _isProgressBarVisible; }
            private set
            {
                _isProgressBarVisible = value;
                OnPropertyChanged("IsProgressBarVisible");
            }
        }

        /// <summary>
        /// Steps that report ProgressValue return false.
        /// </summary>
        public virtual bool IsProgressBarIndeterminate
        {
            get { return true; }
        }

        protected virtual bool UseProgressBar
        {
            get { return false; }
        }

        /// <summary>
        /// When true, an exception thrown by Validate is also shown to the user.
        /// </summary>
        protected virtual bool DisplayValidationError
        {
            get { return false; }
        }

        /// <summary>
        /// The value of the step attribute, or an empty string when the step has none.
        /// </summary>
        public string GetProperty(string name)
        {
            return GetProperty(name, string.Empty);
        }

        /// <summary>
        /// The step attribute converted to the default's type ("true", "25"), or the default when
        /// the attribute is absent or empty.
        /// </summary>
        public T GetProperty<T>(string name, T defaultValue)
        {
            string value;
            if (!Properties.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public string GetInputProperty(string name)
        {
            string value;
            return InputProperties.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// The output property with the given Id: its Value when the XML gives one, otherwise the
        /// input property PropertyName of the step at its StepPath. Empty when there is no such
        /// output.
        /// </summary>
        public string GetOutputProperty(string id)
        {
            var output = OutputProperties.FirstOrDefault(property => property.Id == id);
            if (output == null)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(output.Value) ? Parent.GetPropertyValue(output.StepPath, output.PropertyName) : output.Value;
        }

        /// <summary>
        /// Replaces each "$(Key)" in the text with the input property Key, e.g. "Version
        /// $(NEWPACKAGEVERSION)".
        /// </summary>
        public string FormatMessage(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            foreach (var input in InputProperties)
            {
                text = text.Replace("$(" + input.Key + ")", input.Value);
            }

            return text;
        }

        public virtual void PropertiesAdded()
        {
        }

        public virtual void InputParametersAdded()
        {
        }

        public virtual void OutputPropertiesAdded()
        {
        }

        public virtual void CustomPropertiesAdded()
        {
        }

        /// <summary>
        /// Called by ProductParser once the step is complete.
        /// </summary>
        public void InitializeInstance()
        {
            if (DependsOn.Any(dependsOn => !dependsOn.PropertiesOnly))
            {
                CommandExecutionAllowed = false;
            }

            Initialize();
        }

        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Validates the step as Component.ValidateSteps does for each of its steps.
        /// </summary>
        public void ValidateCommand()
        {
            ValidateStep();
        }

        /// <summary>
        /// Runs Validate: Success when it passes; otherwise RequiresAttention for a step with an
        /// action and Warning for a step that only checks; Error when it throws. The status
        /// message is the one Validate set, or else the text for that state.
        /// </summary>
        public void ValidateStep()
        {
            Tracer.LogEntrance(StepPath);
            StepState = StepState.Verifying;
            StatusMessage = string.Empty;
            try
            {
                if (Validate())
                {
                    SetState(StepState.Success, SuccessText);
                }
                else if (CommandButtonVisible)
                {
                    SetState(StepState.RequiresAttention, RequiresAttentionText);
                }
                else
                {
                    SetState(StepState.Warning, WarningText);
                }
            }
            catch (Exception exception)
            {
                SetError(exception);
                if (DisplayValidationError)
                {
                    VMServices.DisplayError(exception, HeaderText);
                }
            }

            OnStepEvent(StepValidated);
            Tracer.LogExit(StepState);
        }

        /// <summary>
        /// Runs the steps linked with ExecuteBefore, then Execute, then the other linked steps,
        /// and validates the step again. A failure leaves the step in Error and is rethrown.
        /// </summary>
        public void ExecuteCommand()
        {
            Tracer.LogEntrance(StepPath);
            StepState = StepState.Working;
            try
            {
                ExecuteLinkedSteps(true);
                Execute();
                ExecuteLinkedSteps(false);
            }
            catch (Exception exception)
            {
                EndProgress();
                SetError(exception);
                OnStepEvent(StepExecuted);
                throw Tracer.LogExit(exception);
            }

            ValidateStep();
            OnStepEvent(StepExecuted);
            Tracer.LogExit(StepState);
        }

        protected void StartProgress()
        {
            ProgressValue = 0;
            IsProgressBarVisible = UseProgressBar;
        }

        protected void EndProgress()
        {
            IsProgressBarVisible = false;
        }

        protected internal abstract void Execute();

        protected internal abstract bool Validate();

        public override string ToString()
        {
            return StepPath;
        }

        private void ExecuteLinkedSteps(bool executeBefore)
        {
            foreach (var execute in ExecuteStep.Where(execute => execute.ExecuteBefore == executeBefore))
            {
                Parent.GetStep(execute.StepPath).ExecuteCommand();
            }
        }

        private void SetState(StepState state, string text)
        {
            if (string.IsNullOrEmpty(StatusMessage))
            {
                StatusMessage = FormatMessage(text);
            }

            StepState = state;
        }

        private void SetError(Exception exception)
        {
            Tracer.Log(exception);
            StatusMessage = string.IsNullOrEmpty(ErrorText) ? exception.Message : FormatMessage(ErrorText);
            StepState = StepState.Error;
        }

        private void OnStepEvent(EventHandler<StepStateChangedEventArgs> handler)
        {
            if (handler != null)
            {
                handler(this, new StepStateChangedEventArgs(StepState));
            }
        }
    }
}
