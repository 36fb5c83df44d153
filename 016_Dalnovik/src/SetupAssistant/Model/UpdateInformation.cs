/*
 * Plain property bag that describes one update: its path, service pack, update type, target OS
 * family and processor architecture, whether WMI is used, and a registry path for validation.
 * There is no logic here; the values come entirely from whoever sets the properties.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model
{
    internal class UpdateInformation
    {
        public string Path { get; set; }
        public int ServicePack { get; set; }
        public UpdateType Type { get; set; }
        public OperatingSystemFamily TargetOperatingSystemFamily { get; set; }
        public ProcessorArchitecture Platform { get; set; }
        public bool UseWMI { get; set; }
        public string RegistryValidationPath { get; set; }
    }
}
