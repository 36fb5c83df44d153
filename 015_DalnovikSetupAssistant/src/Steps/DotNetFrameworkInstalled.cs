/*
 * Checks whether a given .NET Framework version and optional service pack are installed and, as
 * its action, opens a download page. After opening the page it verifies again at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Permissions;

using Microsoft.Win32;

using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Steps {
    public partial class DotNetFrameworkInstalled : LabelStep {

        public string FrameworkVersion {
            get;
            set;
        }

        public string ServicePackVersion {
            get;
            set;
        }

        public string DownloadLink {
            get;
            set;
        }

        public DotNetFrameworkInstalled(ComponentStep stepInformation, Dictionary<string, string> propertyBag)
            : base(stepInformation, propertyBag) {
            InitializeComponent();

            // When nothing has set FrameworkVersion by this point, a fixed default version string
            // is used.
            if (String.IsNullOrEmpty(FrameworkVersion)) {
                FrameworkVersion = "v2.0.50727";
            }
        }

        public override void VerifyStep() {
            Tracer.LogEntrance();
            StepState newState = StepState.Error;

            // ServicePackVersion is passed on unchanged and may be null or empty.
            if (ComputerUtilities.IsDotNetFrameworkInstalled(FrameworkVersion, ServicePackVersion)) {
                newState = StepState.Success;
            }
            

            StepState = newState;
            Tracer.LogExit();
        }

        [PermissionSet(SecurityAction.Demand)]
        public override void ApplyStepAction() {
            Tracer.LogEntrance();
            string link;
            // A built-in download page is used when no DownloadLink was configured.
            if (String.IsNullOrEmpty(DownloadLink)) {
                link = "http://www.microsoft.com/downloads/details.aspx?FamilyID=0856EACB-4362-4B0D-8EDD-AAB15C5E04F5";
            } else {
                link = DownloadLink;
            }

            // The shell opens the link and returns without waiting for the user. The VerifyStep
            // call that follows usually still finds the framework missing until the step is
            // checked again later.
            Process.Start(link);
            VerifyStep();
            Tracer.LogExit();
        }
    }
}
