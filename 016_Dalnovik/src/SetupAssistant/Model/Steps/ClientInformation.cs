using System;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// The latest client version and the addresses of its installation files.
    /// </summary>
    public class ClientInformation
    {
        public Version Version { get; set; }

        public string InstallerPathForx64 { get; set; }

        public string InstallerPathForx86 { get; set; }
    }
}
