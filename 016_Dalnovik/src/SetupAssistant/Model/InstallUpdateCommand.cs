/*
 * Installs one operating-system update chosen to fit the local machine, and checks whether it is
 * already present. Both Execute and Validate first call ParseCustomProperties, which turns the
 * step's XML custom properties into a list of candidate updates. They then call
 * FindUpdateToInstall, which picks the first candidate that fits the local OS family, processor
 * architecture and service pack. The list and the chosen entry are cached in fields, so later
 * calls reuse them. Execute runs the installer as a child process with the tool that fits the
 * update type, then maps its exit code to success or a Win32Exception.
 */
namespace Dalnovik.SetupAssistant.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Security.Principal;
    using System.Xml;

    using Microsoft.Win32;

    using Dalnovik.Diagnostics;
    using Dalnovik.IO;
    using Dalnovik.Identity;
    using ProcessorArchitecture = Dalnovik.Identity.ProcessorArchitecture;

    /// <summary>
    /// Class representing InstallUpdate the step in setup.
    /// </summary>
    [StepCommand(StepType.InstallUpdate)]
    internal class InstallUpdateCommand : StepBase
    {
        /// <summary>
        /// Sentinel for entries with no ServicePack attribute; FindUpdateToInstall lets such
        /// entries match any local service pack.
        /// </summary>
        private const int ServicePackNotDefined = -1;
        /// <summary>
        /// Set once parsing has run, even when there was no XML, so later calls skip parsing.
        /// </summary>
        private bool _customPropertiesRead;
        /// <summary>
        /// Candidates in XML document order; the order decides which one wins when several match.
        /// </summary>
        private List<UpdateInformation> _updateFiles;
        /// <summary>
        /// The cached choice of FindUpdateToInstall; null until the first successful selection.
        /// </summary>
        private UpdateInformation _updateToInstall;

        public InstallUpdateCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        protected override bool UseProgressBar
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Any failure, including a selection or lookup failure, gets a "Title" entry in its Data
        /// before it is rethrown.
        /// </summary>
        protected internal override void Execute()
        {
            try
            {
                ParseCustomProperties();
                FindUpdateToInstall();

                Tracer.Log("Found update package with path: {0}", _updateToInstall.Path);
                // Relative paths resolve under the products root folder; for Feature entries this
                // combined path is not used, because Path holds a feature name.
                string path = Path.Combine(Settings.ProductsRootFolder, _updateToInstall.Path);

                // Feature entries skip the file check because there is no file on disk to find.
                if (!File.Exists(path) && _updateToInstall.Type != UpdateType.Feature)
                {
                    string message = string.Format(
                        CultureInfo.InvariantCulture,
                        "Could not find update file with path '{0}'",
                        path);
                    throw new ArgumentException(message);
                }

                ProcessStartInfo psi;
                switch (_updateToInstall.Type)
                {
                    case UpdateType.Exe:
                        psi = new ProcessStartInfo(path, "/quiet") { UseShellExecute = false };
                        break;

                    // The MSU path is quoted because it is passed as an argument to wusa, not as
                    // the file to run.
                    case UpdateType.Msu:
                        string msuArgs = string.Format(
                            CultureInfo.InvariantCulture,
                            "\"{0}\" /quiet /norestart",
                            path);
                        psi = new ProcessStartInfo("wusa", msuArgs) { UseShellExecute = false };
                        break;

                    case UpdateType.Feature:
                        // The feature name is passed straight to pkgmgr's install switch, without
                        // the root folder.
                        string args = string.Format("/iu:{0}", _updateToInstall.Path);
                        string pkgMgr = Path.Combine(Environment.ExpandEnvironmentVariables("%WINDIR%"), "System32\\pkgmgr.exe");
                        psi = new ProcessStartInfo(pkgMgr, args);
                        break;
                        
                    default:
                        throw new Exception(string.Format("Unsupported type to install ({0})", _updateToInstall.Type));
                }
                
                using (var sysWow64Disabler = new SysWow64Disabler())
                {
                    // This is set for every type here, because the Feature case's ProcessStartInfo
                    // leaves it at its default.
                    psi.UseShellExecute = false;
                    using (Process process = Process.Start(psi))
                    {
                        Tracer.Log("Installing feature using '{0}' with arguments: {1}", psi.FileName, psi.Arguments);
                        // This blocks until the installer ends, so the exit code below is final.
                        process.WaitForExit();
                        Tracer.Log("Exit code: '{0}'", process.ExitCode);
						switch (process.ExitCode)
						{
							// Exit code 1 counts as success only on Windows Server 2008 R2. On any
							// other OS family it is raised like any other unknown code.
							case 1:
								if (OperatingSystemInformation.FromLocal().OperatingSystemFamily == OperatingSystemFamily.WindowsServer2008R2)
								{
									// Note(2013-04-09): the exit code 1, is caused by exiting due to a reboot being performed. We assume that everything is okay.
									break;
								}
								throw new Win32Exception(process.ExitCode);

							default:
								throw new Win32Exception(process.ExitCode);

							// Only 0 and the code below count as success without conditions;
							// 2359302 is 0x240006.
							case 0:
							case 2359302: //hresult = 0x240006 (“Cannot install a higher version.”) kb2829254
								break;
						}
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Data["Title"] = "Error installing WIF";
                // A bare throw keeps the original stack trace while passing on the added Data
                // entry.
                throw;
            }
        }

        /// <summary>
        /// The check has three branches: a UseWMI entry searches WMI hotfix records, a non-feature
        /// entry looks for an Uninstall registry key named after HotfixId, and a feature entry
        /// looks for its own RegistryValidationPath key.
        /// </summary>
        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            ParseCustomProperties();
            FindUpdateToInstall();
            bool isInstalled = false;

            string hotfixId = GetProperty("HotfixId");
            if (_updateToInstall.UseWMI)
            {
                var managementClass = new ManagementClass("Win32_QuickFixEngineering");
                var instances = managementClass.GetInstances();
                // Floats keep the progress division fractional. With 4 instances and no match,
                // progress goes 0.25, 0.5, 0.75, 1.0.
                float counter = 1, count = instances.Count;
                StartProgress();
                foreach (ManagementObject hotFixInfo in instances)
                {
                    string hotFixId = (string)hotFixInfo["HotFixID"];
                    // Matching is an exact, case-sensitive string comparison against the HotfixId
                    // step property.
                    if (hotFixId == hotfixId)
                    {
                        isInstalled = true;
                        break;
                    }                    

                    // The counter advances only for records that do not match, so a match leaves
                    // the bar short of full.
                    ProgressValue = counter++ / count;
                }
                EndProgress();
            }
            else if (_updateToInstall.Type != UpdateType.Feature)
            {
                string updateKey = string.Format(
                    CultureInfo.InvariantCulture,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}",
                    hotfixId);

                isInstalled = RegistrySettings.KeyExists(RegistryHive.LocalMachine, updateKey);
            }
            else
            {
                isInstalled = RegistrySettings.KeyExists(RegistryHive.LocalMachine, _updateToInstall.RegistryValidationPath);
            }

            return Tracer.LogExit(isInstalled);
        }

        /// <summary>
        /// Each Update element anywhere in the XML becomes one UpdateInformation. TargetOS,
        /// Platform and Type must be exact enum names, or Enum.Parse throws. A missing attribute
        /// reads as an empty string, which also throws.
        /// </summary>
        private void ParseCustomProperties()
        {
            Tracer.LogEntrance();
            if (!_customPropertiesRead)
            {
                if (!string.IsNullOrEmpty(CustomProperties))
                {
                    _updateFiles = new List<UpdateInformation>();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(CustomProperties);

                    foreach (XmlElement updateNode in doc.SelectNodes(@".//Update"))
                    {
                        OperatingSystemFamily targetOs = (OperatingSystemFamily)Enum.Parse(typeof(OperatingSystemFamily), updateNode.GetAttribute("TargetOS"));
                        ProcessorArchitecture platform = (ProcessorArchitecture)Enum.Parse(typeof(ProcessorArchitecture), updateNode.GetAttribute("Platform"));
                        UpdateType updateType = (UpdateType)Enum.Parse(typeof(UpdateType), updateNode.GetAttribute("Type"));
                        int servicePack = ServicePackNotDefined;
                        bool useWmi = false;
                        string registryValidationPath = string.Empty;

                        // The optional attributes keep their defaults when absent: ServicePack -1,
                        // UseWMI false, RegistryValidationPath empty. When present they must
                        // parse, or int.Parse or bool.Parse throws.
                        if (updateNode.HasAttribute("ServicePack"))
                        {
                            servicePack = int.Parse(updateNode.GetAttribute("ServicePack"));
                        }

                        if (updateNode.HasAttribute("UseWMI"))
                        {
                            useWmi = bool.Parse(updateNode.GetAttribute("UseWMI"));
                        }

                        if (updateNode.HasAttribute("RegistryValidationPath"))
                        {
                            registryValidationPath = updateNode.GetAttribute("RegistryValidationPath");
                        }

                        string path = updateNode.GetAttribute("Path");  // path is either the path to the update file or the featurename
                        Tracer.Log("Adding update file with target os: {0}, platform: {1}, path: {2}, servicepack: {3}, useWMI: {4}", targetOs, platform, path, servicePack, useWmi);
                        _updateFiles.Add(new UpdateInformation 
                        { 
                            Path = path, 
                            Platform = platform, 
                            TargetOperatingSystemFamily = targetOs, 
                            Type = updateType, 
                            ServicePack = servicePack, 
                            UseWMI = useWmi,
                            RegistryValidationPath = registryValidationPath
                        });

                    }
                    
                }

                _customPropertiesRead = true;
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// The selection is made once and cached, so Validate and Execute act on the same entry.
        /// </summary>
        private void FindUpdateToInstall()
        {
            if (_updateToInstall == null)
            {
                OperatingSystemFamily operatingSystemFamily = OperatingSystemInformation.FromLocal().OperatingSystemFamily;
                Tracer.Log("Local operating system family: {0}", operatingSystemFamily);

                ProcessorArchitecture processorArchitecture = LocalComputerInformation.ProcessorArchitecture;
                Tracer.Log("Processor Architecture: {0}", processorArchitecture);

                int servicePack = OperatingSystemInformation.FromLocal().ServicePackVersion;
                Tracer.Log("ServicePack Version: {0}", servicePack);

                // The first entry in document order wins. Platform 0 matches any architecture.
                // ServicePack matches when it is at least the local level or undefined. With a
                // local service pack of 1, entries with ServicePack 2 or -1 match, and an entry
                // with 0 does not.
                var updateInformation = _updateFiles.FirstOrDefault(updateInfo => 
                    updateInfo.TargetOperatingSystemFamily == operatingSystemFamily
                        && (updateInfo.Platform == processorArchitecture || updateInfo.Platform == 0)
                        && (updateInfo.ServicePack >= servicePack || updateInfo.ServicePack == ServicePackNotDefined));
                
                // No fitting entry is an error, not a skip, so both Validate and Execute fail on
                // an unsupported machine.
                if (updateInformation == null)
                {
                    string message = string.Format(
                        CultureInfo.InvariantCulture,
                        "Could not find an update that matches the operating system family '{0}' (service pack '{1}') and processor architecture, '{2}'",
                        operatingSystemFamily,
                        servicePack,
                        processorArchitecture);
                    throw new ArgumentException(message);
                }

                _updateToInstall = updateInformation;
            }
        }
    }
}
