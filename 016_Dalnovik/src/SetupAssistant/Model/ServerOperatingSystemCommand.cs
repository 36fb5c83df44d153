/*
 * Decides whether the local operating system meets the configured server requirements for a setup
 * step. The step has nothing to run, so Execute is empty and only Validate matters. Validate reads
 * the machine's OS details once and rejects two older families outright. On a server system it
 * then checks the MinimumServerVersion family, an optional service pack level and an optional
 * domain controller requirement. Every path that fails ends with a status message formatted from
 * RequiresAttentionText.
 */
using System;
using System.Globalization;

using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.ServerOperatingSystem)]
    class ServerOperatingSystemCommand : StepBase
    {
        public ServerOperatingSystemCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            // Execution is disabled and the button hidden because only validation decides this
            // step.
            CommandExecutionAllowed = false;
            CommandButtonVisible = false;
        }

        protected internal override void Execute()
        {

        }

        protected internal override bool Validate()
        {
            bool passedValidation = false;

            OperatingSystemInformation os = OperatingSystemInformation.FromLocal();

            if (os.OperatingSystemFamily == OperatingSystemFamily.WindowsXP || os.OperatingSystemFamily == OperatingSystemFamily.Windows2000)
            {
                StatusMessage = "This computer is running an unsupported operating system.";
            }
            // Proceed with validation only if OS is a server OS
            else if (os.IsServerOS)
            {
                string minimumVersion = GetProperty("MinimumServerVersion");
                // A value of -1 means no service pack minimum is set, which turns off the
                // same-family service pack comparison below.
                int minimumServicePackVersion = GetProperty("MinimumServicePackVersion", -1);

                bool requiresDomainController = GetProperty("RequiresDomainController", false);

                if (String.IsNullOrEmpty(minimumVersion))
                {
                    // Success as no minimum version is defined
                    passedValidation = true;
                }
                else
                {
                    // IsDefined is case-sensitive, so the parse below only receives names that
                    // already match exactly. An unknown name throws instead of failing validation.
                    if (Enum.IsDefined(typeof(OperatingSystemFamily), minimumVersion))
                    {

                        OperatingSystemFamily minimumFamily = (OperatingSystemFamily)Enum.Parse(typeof(OperatingSystemFamily), minimumVersion, ignoreCase: true);

                        // Example: the minimum family equals the local family and the minimum
                        // service pack is 2, so SP1 fails and SP2 passes. When the families
                        // differ, the service pack is ignored.
                        if (minimumServicePackVersion > -1 && minimumFamily == os.OperatingSystemFamily)
                        {
                            passedValidation = os.ServicePackVersion >= minimumServicePackVersion;
                        }
                        else
                        {
                            // This compares the underlying enum values, so any local family whose
                            // value is at or above the minimum passes.
                            passedValidation = minimumFamily <= os.OperatingSystemFamily;
                        }
                    }
                    else
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException("Invalid enum definition in property MinimumServerVersion, value is " + minimumVersion);
                    }
                }
               
                // When a domain controller is required, this result is combined with the version
                // check, so either failure fails the step.
                if (requiresDomainController)
                {
                    // The domain controller requirement must also be met
                    passedValidation = passedValidation && os.IsDomainController;

                }
            }

            // Non-server systems arrive here with false, and so do the two rejected families,
            // whose earlier message this one replaces. The format arguments are a bullet, the
            // display name, the service pack and a newline.
            if (!passedValidation)
            {
                // Set error message for status
                StatusMessage = string.Format(CultureInfo.InvariantCulture,
                    RequiresAttentionText, '●', os.DisplayName, os.ServicePackVersion, Environment.NewLine);
            }

            return passedValidation;
        }
    }
}
