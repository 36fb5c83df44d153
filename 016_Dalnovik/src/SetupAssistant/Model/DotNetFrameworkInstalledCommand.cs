/*
 * Checks that a configured .NET Framework version and service pack are installed. The step is
 * treated as satisfied and hidden on operating systems newer than an optional maximum family.
 * Running the step opens a download location.
 */
using System;
using System.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.DotNetFrameworkInstalled)]
    public class DotNetFrameworkInstalledCommand : StepBase
    {
        private const string DotNetFramework20VersionName = "v2.0.50727";

        public DotNetFrameworkInstalledCommand(Component parentComponent, string path) : base(parentComponent, path)
        {
        }

        /// <summary>
        /// Uses the DownloadLink property when it is not empty and a built-in default otherwise,
        /// and passes the result to Process.Start. Nothing is installed or waited for here.
        /// </summary>
        protected internal override void Execute()
        {
            string dotNetDownloadLink = GetProperty("DownloadLink");
            dotNetDownloadLink = string.IsNullOrEmpty(dotNetDownloadLink) ? "http://www.microsoft.com/downloads/details.aspx?FamilyID=0856EACB-4362-4B0D-8EDD-AAB15C5E04F5" : dotNetDownloadLink;
            Process.Start(dotNetDownloadLink);
        }

        /// <summary>
        /// Returns true if the local OS family is above MaxOsVersion, or if the framework check
        /// passes; the comparison uses the enum's numeric order. An empty MaxOsVersion skips the OS
        /// test. A value that is not a member name of OperatingSystemFamily throws.
        /// </summary>
        protected internal override bool Validate()
        {
            bool returnValue = false;
            string frameworkName = GetProperty("FrameworkVersion", DotNetFramework20VersionName);
            string servicepackVersion = GetProperty("ServicePackVersion", "0");
            string maxOsVersion = GetProperty("MaxOsVersion", string.Empty);

            if (!string.IsNullOrEmpty(maxOsVersion))
            {
                if (Enum.IsDefined(typeof (OperatingSystemFamily), maxOsVersion))
                {
                    OperatingSystemFamily osFamily = (OperatingSystemFamily) Enum.Parse(typeof (OperatingSystemFamily), maxOsVersion);
                    if (OperatingSystemInformation.FromLocal().OperatingSystemFamily > osFamily)
                    {
                        IsVisible = false;
                        returnValue = true;
                    }
                }
                else
                {
                    throw new Exception(string.Format("'{0}' is not a valid operating system family. Verify that the correct value is set in the Product xml", maxOsVersion));
                }
            }

            if (LocalComputerInformation.IsDotNetFrameworkInstalled(frameworkName, servicepackVersion))
            {
                returnValue = true;
            }

            return returnValue;
        }
    }
}
