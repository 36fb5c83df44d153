/*
 * Checks that a version-named subkey under the ComponentStudio registry key meets a configured
 * minimum version, and offers a download link when it does not. Validate reads the subkeys of that
 * key and succeeds on the first name that is a four-part version at least equal to MinimumVersion.
 * Execute passes the configured DownloadLink to Process.Start.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dalnovik.IO;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// ValidateWAIKInstallation.
    /// </summary>
	[StepCommandAttribute(StepType.ValidateWAIKInstallation)]
    public class ValidateWAIKInstallation : StepBase
    {
        private const string DownloadLinkName = "DownloadLink";
        private Version _minimumVersion;

        /// <summary>
        /// Initializes a new instance of the ValidateWAIKInstallation class.
        /// </summary>
        public ValidateWAIKInstallation(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        /// <summary>
        /// Gets MinimumVersion.
        /// </summary>
        private Version MinimumVersion
        {
            get
            {
                if (_minimumVersion == null)
                {
                    // Parsed on first use and cached afterwards; the Version constructor throws if
                    // the MinimumVersion property is not a valid version string.
                    _minimumVersion = new Version(this.GetProperty("MinimumVersion"));
                }

                return _minimumVersion;
            }
        }

        /// <summary>
        /// Executes ValidateWAIKInstallation.
        /// </summary>
        protected internal override void Execute()
        {
            var link = this.GetProperty(DownloadLinkName);
            System.Diagnostics.Process.Start(link);
        }

        /// <summary>
        /// Validates ValidateWAIKInstallation.
        /// </summary>
        protected internal override bool Validate()
        {
            var result = false;
            try
            {
                // Subkey names are treated as candidate version numbers.
                var versions = RegistrySettings.GetSubKeys(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\ComponentStudio", RegistryRedirectionMode.ForceRedirectionOff);
                foreach (var version in versions)
                {
                    var regex = new Regex(@"^(\d+\.){3}\d+$");
                    if (regex.Match(version).Success)
                    {
                        var actual = new Version(version);
                        if (actual >= this.MinimumVersion)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch(RegistryValueMissingException)
            {
            }

            return result;
        }
    }
}
