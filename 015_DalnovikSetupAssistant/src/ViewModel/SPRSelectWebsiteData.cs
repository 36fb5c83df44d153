/*
 * Extends the website picker with a choice to update a connection point. The default and
 * editability of that choice depend on whether the current user logged on with a local machine
 * account. That check is computed once and cached, and the constructor seeds the choice from it.
 * SetUserInput adds the choice to the inputs written by the base class.
 */
using Dalnovik.SetupAssistant.Model;

using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class SPRSelectWebsiteData : WebsiteData
    {
        private bool? _isCurrentUserLocal;
        private bool _updateConnectionPoint;

        public SPRSelectWebsiteData()
        {
            // Domain users start with the update switched on; local users start with it off.
            UpdateConnectionPoint = !IsCurrentUserLocal;
        }

        protected bool IsCurrentUserLocal
        {
            get
            {
                // Cached in a nullable so the environment is read only on first use. A local
                // account reports the machine name as its domain, so names that match (ignoring
                // case) mean a local user.
                if (!_isCurrentUserLocal.HasValue)
                {
                    string localComputer = Environment.MachineName;
                    string localDomain = Environment.UserDomainName;

                    _isCurrentUserLocal = (String.Compare(localDomain, localComputer, StringComparison.OrdinalIgnoreCase) == 0);
                }
                return _isCurrentUserLocal.Value;
            }
        }

        public bool UpdateConnectionPoint
        {
            get { return _updateConnectionPoint; }
            set
            {
                if (_updateConnectionPoint != value)
                {
                    _updateConnectionPoint = value;
                    OnPropertyChanged("UpdateConnectionPoint");
                }
            }
        }

        public bool ConnectionPointEditable
        {
            // False for local users, which pairs with the off default set in the constructor.
            get { return !IsCurrentUserLocal; }
        }

        public override bool Validate(out string message)
        {
            message = "You have to select a web site.";
            if (SelectedItem == null)
            {
                return false;
            }
            return true;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            base.SetUserInput(stepCommand);

            // Stored as the result of bool.ToString, that is True or False.
            stepCommand.InputProperties["UpdateConnectionPoint"] = UpdateConnectionPoint.ToString();
        }
    }
}
