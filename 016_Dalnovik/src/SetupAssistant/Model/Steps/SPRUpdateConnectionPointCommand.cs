/*
 * Registers a set of password-service URLs through ScpFactory when the step's output properties
 * call for it. Execute reads the ShouldUpdateScp, WebSiteUrl and WebApplicationName output
 * properties and builds five URLs, each with its own bracketed tag. It passes them to
 * ScpFactory.Create under a fixed name. Validate reports success only after Execute has run on
 * this instance, whether or not the update was performed.
 */
using System.Collections.Generic;
using System.Globalization;
using Dalnovik.ActiveDirectory;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// SPRUpdateConnectionPointCommand.
    /// </summary>
	[StepCommandAttribute(StepType.SPRUpdateConnectionPoint)]
    public class SPRUpdateConnectionPointCommand : StepBase
    {
        /// <summary>
        /// Keys for values read back through GetOutputProperty rather than GetProperty.
        /// </summary>
        private const string ShouldUpdateScpKey = "ShouldUpdateScp";
        private const string WebApplicationNameKey = "WebApplicationName";
        private const string WebSiteUrlKey = "WebSiteUrl";
        /// <summary>
        /// Stays false until Execute finishes without throwing, and Validate returns it as is.
        /// </summary>
        private bool _executed;

        /// <summary>
        /// Initializes a new instance of the SPRUpdateConnectionPointCommand class.
        /// </summary>
        public SPRUpdateConnectionPointCommand(Component parentComponent, string path): base(parentComponent, path)
        {
        }

        /// <summary>
        /// Gets WebSiteUrl.
        /// </summary>
        public string WebSiteUrl
        {
            get
            {
                return GetOutputProperty(SPRUpdateConnectionPointCommand.WebSiteUrlKey);
            }
        }

        /// <summary>
        /// Gets WebApplicationName.
        /// </summary>
        public string WebApplicationName
        {
            get
            {
                return GetOutputProperty(SPRUpdateConnectionPointCommand.WebApplicationNameKey);
            }
        }

        /// <summary>
        /// Gets whether we should update SCP or not.
        /// </summary>
        public bool ShouldUpdateScp
        {
            get
            {
                Tracer.LogEntrance();
                bool result;
                var shouldUpdate = GetOutputProperty(SPRUpdateConnectionPointCommand.ShouldUpdateScpKey);
                Tracer.Log(shouldUpdate);
                // Any value bool.TryParse rejects, such as null, empty or "yes", falls back to
                // true, so the update runs unless the property explicitly parses as false.
                if (!bool.TryParse(shouldUpdate, out result))
                {
                    result = true;
                }

                return Tracer.LogExit(result);
            }
        }

        /// <summary>
        /// Executes SPRUpdateConnectionPointCommand.
        /// </summary>
        protected internal override void Execute()
        {
            if (ShouldUpdateScp)
            {
                // Each URL is a bracketed tag, then the site URL, a slash, the application name, a
                // slash and a fixed page name; site S and application A give "[Reset]S/A/Reset".
                var resetUrl = string.Format(CultureInfo.InvariantCulture, "[Reset]{0}/{1}/Reset", WebSiteUrl, WebApplicationName);
                var enrollmentUrl = string.Format(CultureInfo.InvariantCulture, "[Enroll]{0}/{1}/Enrollment", WebSiteUrl, WebApplicationName);
                var changePasswordUrl = string.Format(CultureInfo.InvariantCulture, "[Change]{0}/{1}/ChangePassword", WebSiteUrl, WebApplicationName);
                var helpDeskUrl = string.Format(CultureInfo.InvariantCulture, "[Helpdesk]{0}/{1}/HelpDesk", WebSiteUrl, WebApplicationName);
                var reportingUrl = string.Format(CultureInfo.InvariantCulture, "[Reporting]{0}/{1}/Reporting", WebSiteUrl, WebApplicationName);

                // The URLs are the dictionary keys and every value is null; the distinct tag
                // prefixes keep the five keys from colliding, since a repeated key would make the
                // initializer throw.
                var urls = new Dictionary<string, string>
                {
                    { resetUrl, null },
                    { enrollmentUrl, null },
                    { changePasswordUrl, null },
                    { helpDeskUrl, null },
                    { reportingUrl, null }
                };

                var factory = new ScpFactory();
                factory.Create("Caltafen Password Reset", urls, null, null, null);
            }
            // Set even when ShouldUpdateScp is false, so skipping the update still counts as a
            // completed step.
            _executed = true;
        }

        /// <summary>
        /// Validates SPRUpdateConnectionPointCommand.
        /// </summary>
        protected internal override bool Validate()
        {
            return _executed;
        }
    }
}
