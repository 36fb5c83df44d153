using System;
using Dalnovik.Setup.Msi;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// One package of an installing step: what its file says about it, the manager that installs
    /// it, and whether that version was found installed.
    /// </summary>
    internal class MsiInformation
    {
        public Guid UpgradeCode { get; set; }

        public Version VersionToInstall { get; set; }

        public string ProductName { get; set; }

        public MsiManager Manager { get; set; }

        public bool IsInstalled { get; set; }
    }
}
