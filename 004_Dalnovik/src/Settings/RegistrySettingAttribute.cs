using System;

namespace Dalnovik.Settings
{
    /// <summary>
    /// Marks a property of a <see cref="RegistrySettingsContainerAttribute"/> class as a registry
    /// value named after the property, in <see cref="SubPath"/> below the container's root.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RegistrySettingAttribute : Attribute
    {
        /// <summary>
        /// The key below the container root; null places the value in the root itself.
        /// </summary>
        public string SubPath { get; set; }

        /// <summary>
        /// True when the installer must be given the value.
        /// </summary>
        public bool RequiredAtInstallTime { get; set; }
    }
}
