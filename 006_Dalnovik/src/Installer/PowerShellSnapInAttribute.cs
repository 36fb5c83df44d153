using System;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Use on an assembly level to indicate that this assembly contains Powershell cmdlets that need to be installed as part of a PowerShell snap-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class PowerShellSnapInAttribute : Attribute
    {
        /// <summary>
        /// Create a PowerShellSnapInAttribute containing the required information.
        /// </summary>
        /// <param name="name">The name of the snap-in.</param>
        /// <param name="description">Describes the snap-in.</param>
        /// <param name="vendor">The vendor of the snap-in.</param>
        /// <param name="powerShellVersion">The minimum version of PowerShell required to run the snap-in.</param>
        public PowerShellSnapInAttribute(string name, string description, string vendor, string powerShellVersion)
        {
            // No validation is done. A null name would later make Path.Combine throw during
            // install.
            this.Name = name;
            this.Description = description;
            this.Vendor = vendor;
            this.PowerShellVersion = powerShellVersion;
        }

        /// <summary>
        /// Gets the name of the PowerShell Snap-in.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the description of the PowerShell snap-in.
        /// </summary>
        public string Description { get; private set; }


        /// <summary>
        /// Gets the vendor of the PowerShell snap-in.
        /// </summary>
        public string Vendor{ get; private set; }


        /// <summary>
        /// Gets the minimum version of PowerShell that this snap-in requires.
        /// </summary>
        public string PowerShellVersion { get; private set; }
    }
}
