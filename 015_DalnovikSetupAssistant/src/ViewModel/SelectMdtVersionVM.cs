/*
 * Backs a pair of mutually exclusive choices between the legacy and the newer MDT version. Either
 * setter sets the two flags to opposite values, passes the legacy choice to the step command, and
 * notifies the view about both properties.
 */
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    internal class SelectMdtVersionVM : StepVM
    {
        private readonly SelectMdtVersionCommand _stepCommnad;
        private bool _legacyMdtSelected;
        private bool _newerMdtSelected;
        public SelectMdtVersionVM(SelectMdtVersionCommand selectMdtVersionCommand) : base(selectMdtVersionCommand)
        {
            _stepCommnad = selectMdtVersionCommand;
        }

        public bool LegacyMdtSelected
        {
            get { return _legacyMdtSelected; }
            set
            {
                _legacyMdtSelected = value;
                _newerMdtSelected = !value;
                UpdateStep(value);
            }
        }

        public bool NewerMdtSelected
        {
            get { return _newerMdtSelected; }
            set
            {
                _newerMdtSelected = value;
                _legacyMdtSelected = !value;
                UpdateStep(!value);
            }
        }

        /// <summary>
        /// The step is updated and revalidated only when its legacy flag actually changes. Both
        /// properties are always notified, so the other option refreshes in the view even when
        /// nothing changed.
        /// </summary>
        private void UpdateStep(bool legacyModeSelected)
        {
            if (_stepCommnad.LegacyMdtVersionSelected != legacyModeSelected)
            {
                _stepCommnad.LegacyMdtVersionSelected = legacyModeSelected;
                _stepCommnad.ValidateStep();
            }

            OnPropertyChanged("NewerMdtSelected");
            OnPropertyChanged("LegacyMdtSelected");
        }
    }
}
