/*
 * Check-only step that reports whether the current user is a local administrator: the constructor
 * hides the command button and disallows execution, Execute does nothing, and Validate sets
 * StatusMessage and returns the result.
 */
namespace Dalnovik.SetupAssistant.Model
{
    using System;
    using System.Globalization;
    using Dalnovik.Diagnostics;
    using Dalnovik.Identity;

    /// <summary>
    /// Checks if current user is local admin
    /// </summary>
    [StepCommand(StepType.LocalAdministrator)]
    class LocalAdministratorCommand : StepBase
    {
        public LocalAdministratorCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            CommandExecutionAllowed = false;
            CommandButtonVisible = false;
        }

        #region IStepCommand implementation

        protected internal override void Execute()
        {
        }

        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            var result = false;

            if (LocalComputerInformation.IsCurrentUserLocalAdmin)
            {
                // SuccessText gets the plain user name as {0}, while the warning below gets the
                // SAM-compatible name from UserIdentity instead.
                StatusMessage = string.Format(CultureInfo.InvariantCulture, SuccessText, Environment.UserName);
                result = true;
            }
            else
            {
                StatusMessage = string.Format(CultureInfo.InvariantCulture, WarningText, UserIdentity.FromCurrent().SamCompatibleName);
            }

            Tracer.LogExit(result);
            return result;
        }

        #endregion
    }
}
