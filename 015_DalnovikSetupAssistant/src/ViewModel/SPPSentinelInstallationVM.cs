/*
 * Builds a checkable view model for each domain controller of an SPPSentinelInstallationCommand
 * and writes the checked names back into the step. The list is filled lazily on the first read of
 * DomainControllers, and each item is subscribed to CheckChanged. Every toggle rebuilds the whole
 * selection string from all items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.DependencyManagement;
using System;
namespace Dalnovik.SetupAssistant.ViewModel
{
    internal class SPPSentinelInstallationVM : StepVM
    {
        private readonly List<DomainControllerInformationVM> _domainControllers;
        private readonly SPPSentinelInstallationCommand _stepCommnad;
        public SPPSentinelInstallationVM(SPPSentinelInstallationCommand stepBase) : base(stepBase)
        {
            _stepCommnad = stepBase;
            _domainControllers = new List<DomainControllerInformationVM>();
        }

        private void GetDomainControllers()
        {
            foreach (DomainControllerInfo v in _stepCommnad.DomainControllers)
            {
                var d = new DomainControllerInformationVM(v);
                d.CheckChanged += DomainControllerVMCheckChanged;
                _domainControllers.Add(d);
            }
        }

        public ReadOnlyCollection<DomainControllerInformationVM> DomainControllers
        {
            get
            {
                // If the command reports no domain controllers, the list stays empty and each
                // later read tries to load it again.
                if (!_domainControllers.Any())
                    GetDomainControllers();
                return _domainControllers.AsReadOnly();
            }
        }

        /// <summary>
        /// The value is rebuilt from scratch on every change. For example, with A and C checked out
        /// of A, B and C, it becomes "A|C"; with nothing checked, it becomes an empty string.
        /// </summary>
        private void DomainControllerVMCheckChanged(object sender, EventArgs e)
        {
            string domainControllerValue = string.Empty;
            bool first = true;
            
            foreach (var item in DomainControllers)
            {
                if(item.IsChecked)
                {
                    if(first)
                    {
                        first = false;
                        domainControllerValue += item.DomainController.Name;
                    }
                    else
                    {
                        domainControllerValue = domainControllerValue + "|" + item.DomainController.Name;
                    }
                }
            }
            
            _stepCommnad.InputProperties["SelectedDomainControllers"] = domainControllerValue;
        }
    }
}
