using System;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Attribute to specify that a command is a gpupdate command
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GpUpdateCommandAttribute : Attribute
    {
        /// <summary>
        /// True if the command supports multi select
        /// </summary>
        public bool SupportsMultiSelect { get; set; }
        /// <summary>
        /// True if the command supports additional AD computer properties
        /// </summary>
        public bool SupportsAdditionalADComputerProperties { get; set; }
        /// <summary>
        /// True if the command supports users
        /// </summary>
        public bool SupportsUsers { get; set; }
        /// <summary>
        /// The display name of the command
        /// </summary>
        public string DisplayName { get; set; }
    }
}
