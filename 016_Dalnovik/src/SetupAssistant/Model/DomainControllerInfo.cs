/*
 * Holds a domain controller's name and NetBIOS name plus a sentinel state that raises a change
 * notification through the base class.
 */
using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant.Model
{
    public class DomainControllerInfo : NotifyObjectBase
    {
        string _sentinelState;

        public string Name { get; set; }
        public string NetBiosName { get; set; }
        public string SentinelState
        {
            get => _sentinelState;
            set
            {
                // Setting an equal value raises no notification, so repeated assignments do not
                // wake listeners.
                if (_sentinelState != value)
                {
                    _sentinelState = value;
                    OnPropertyChanged(nameof(SentinelState));
                }
            }
        }
    }
}
