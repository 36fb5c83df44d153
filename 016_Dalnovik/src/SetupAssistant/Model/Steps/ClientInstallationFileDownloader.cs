using System;
using System.IO;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// Downloads the client's installation files into a folder, reporting the bytes received.
    /// </summary>
    public class ClientInstallationFileDownloader
    {
        private readonly IWorkerProgress _progress;
        private readonly bool _certificateValidationEnabled;

        public ClientInstallationFileDownloader(IWorkerProgress progress, bool certificateValidationEnabled)
        {
            _progress = progress;
            _certificateValidationEnabled = certificateValidationEnabled;
        }

        /// <summary>
        /// Saves the x64 and x86 installers under their own file names in the target folder,
        /// replacing files of those names.
        /// </summary>
        public void DownloadAll(ClientInformation clientInformation, string targetFolder)
        {
            Tracer.LogEntrance(clientInformation, targetFolder);
            Directory.CreateDirectory(targetFolder);
            Download(new Uri(clientInformation.InstallerPathForx64), targetFolder);
            Download(new Uri(clientInformation.InstallerPathForx86), targetFolder);
            Tracer.LogExit();
        }

        private void Download(Uri address, string targetFolder)
        {
            var fileName = Path.GetFileName(address.LocalPath);
            var text = "Downloading " + fileName;
            using (var response = ClientInformationDownloader.OpenResponse(address, _certificateValidationEnabled))
            using (var source = response.GetResponseStream())
            using (var target = File.Create(Path.Combine(targetFolder, fileName)))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    received += read;
                    // A server that sends no length gives -1, so the total is then what has come.
                    _progress.ReportProgress(received, Math.Max(response.ContentLength, received), text);
                }
            }
        }
    }
}
