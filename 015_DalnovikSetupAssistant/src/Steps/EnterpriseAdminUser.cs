/*
 * Checks whether the current user is an enterprise admin or a root domain admin and reports the
 * result as this step's state. The step defaults to Warning and becomes Success only when the
 * check passes. The warning text names the current user.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using Dalnovik.Gui;
using Dalnovik.SetupAssistant.External;
using System.Collections.Generic;

using System.Globalization;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Steps
{
    public class EnterpriseAdminUser : LabelStep
    {
        public override bool HideOnDependentStepSuccess
        {
            get
            {
                // The step stays hidden once the step it depends on has succeeded.
                return true;
            }
        }

        public EnterpriseAdminUser(ComponentStep stepInformation, Dictionary<string, string> propertyBag)
            : base(stepInformation, propertyBag)
        {
            ActionButtonEnabled = false;
            ActionButtonVisible = false;

            string currentUserName = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", Environment.UserDomainName, Environment.UserName);
            WarningText = string.Format(CultureInfo.InvariantCulture, WarningText, currentUserName);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void VerifyStep()
        {
            StepState newStepState = StepState.Warning;

            try
            {
                if (UserUtilities.IsEnterpriseAdminOrRootDomainAdmin)
                {
                    newStepState = StepState.Success;
                }
            }
            catch (Exception ex)
            {
                // A failed group lookup leaves the step in Warning and shows the exception
                // message.
                ErrorText = "An error occured when looking up the users group membership. Error message:\n\n" + ex.Message;
            }

            StepState = newStepState;
        }
    }
}
