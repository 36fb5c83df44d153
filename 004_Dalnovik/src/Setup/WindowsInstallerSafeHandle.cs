/*
 * Wraps an MSI handle so it is closed by MsiCloseHandle when disposed or finalized. Values 0 and
 * -1 count as invalid, so a handle left at 0 by a failed call reports IsInvalid and is never
 * passed to MsiCloseHandle.
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Dalnovik.Setup
{
    [SecurityPermissionAttribute(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermissionAttribute(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public sealed class WindowsInstallerSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parameterless so the interop marshaler can create instances for out parameters. true
        /// means this object owns the handle and closes it.
        /// </summary>
        private WindowsInstallerSafeHandle()
            : base(true)
        { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // The release counts as successful only when MsiCloseHandle returns 0, ERROR_SUCCESS.
            return 0 == NativeWindowsInstaller.MsiCloseHandle(this.handle);
        }
    }
}
