/*
 * Wraps a DomainControllerInfo so it can appear as a checkable item. The IsChecked setter does
 * nothing when the value is unchanged; otherwise it raises the property-change notification and
 * then CheckChanged, so listeners can rebuild a selection from every item.
 */
using System;
using System.Windows;
using Dalnovik.DependencyManagement;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class DomainControllerInformationVM : NotifyObjectBase
    {
        private readonly DomainControllerInfo _domainControllerInfo;
        private bool _isChecked;

        public DomainControllerInformationVM(DomainControllerInfo info)
        {
            _domainControllerInfo = info;
        }

        public DomainControllerInfo DomainController
        {
            get { return _domainControllerInfo; }
        }
        public bool IsChecked
        {
            get{return _isChecked;}
            set
            {
                if(_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                    // CheckChanged is raised with null event args, so handlers must rely only on
                    // the sender.
                    if(CheckChanged != null)
                        CheckChanged(this,null);
                }
            }
        }

        public event EventHandler<EventArgs> CheckChanged;
    }
}
