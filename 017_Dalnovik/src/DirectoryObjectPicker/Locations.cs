using System;

namespace Dalnovik.DirectoryObjectPicker
{
    /// <summary>
    /// Where the picker looks for objects; the values are the object picker's scope types
    /// (DSOP_SCOPE_TYPE_*).
    /// </summary>
    [Flags]
    public enum Locations
    {
        /// <summary>
        /// The domain this computer is joined to (uplevel and downlevel).
        /// </summary>
        JoinedDomain = 0x0002 | 0x0004,

        /// <summary>
        /// This computer, the joined domain, the enterprise's other domains, the global catalog,
        /// external domains, the workgroup and scopes the user enters.
        /// </summary>
        All = 0x03FF
    }
}
