namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Specifies which part of group policy object to use. See MSDN for more information about CSE extension and group policy.
    /// </summary>
    public enum GpoPart
    {
        /// <summary>
        /// Indicated the container object (specifically, gPCFileSysPath and gPCMachineExtensionNames attributes)
        /// </summary>
        Root,

        /// <summary>
        /// Indicates the User object in the container (in AD, specifically, gPCUserExtensionNames attribute)
        /// </summary>
        User,

        /// <summary>
        /// Indicates the Machine object in the container (in AD, specifically, gPCMachineExtensionNames attribute)
        /// </summary>
        Machine
    }
}
