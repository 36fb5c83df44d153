using System;
using System.IO;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// Downloads the latest client installation files into TargetFolder through the download
    /// dialog, which reports whether the latest version is there.
    /// </summary>
    [StepCommand(StepType.SPDownloadClientInstallationFiles)]
    public class SPDownloadClientInstallationFiles : StepBase
    {
        public SPDownloadClientInstallationFiles(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        /// <summary>
        /// The TargetFolder attribute, taken from the products folder when relative, so that the
        /// product's other steps find the files there.
        /// </summary>
        public string TargetFolder
        {
            get { return Path.Combine(Settings.ProductsRootFolder, Environment.ExpandEnvironmentVariables(GetProperty("TargetFolder"))); }
        }

        /// <summary>
        /// The CertificateValidationEnabled attribute; true when absent.
        /// </summary>
        public bool CertificateValidationEnabled
        {
            get { return GetProperty("CertificateValidationEnabled", true); }
        }

        /// <summary>
        /// Where the client information XML is downloaded from (see ClientInformationDownloader).
        /// </summary>
        public string ClientInformationXmlDownloadUrl
        {
            get { return GetProperty("ClientInformationXmlDownloadUrl"); }
        }

        public bool LatestVersionDownloaded { get; set; }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        protected internal override bool Validate()
        {
            return LatestVersionDownloaded;
        }
    }
}
