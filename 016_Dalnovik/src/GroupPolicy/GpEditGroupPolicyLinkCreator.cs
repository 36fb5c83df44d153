using System.Globalization;
using System.Runtime.InteropServices;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Links a GPO to a domain, site or OU through the native CreateGPOLink export. Any nonzero
    /// return becomes a COMException that carries that code.
    /// </summary>
    public class GpEditGroupPolicyLinkCreator : IGroupPolicyLinkCreator
    {
        private static class NativeMethods
        {
            /// <summary>
            /// The two paths are passed as BSTRs and lastInList as a four-byte Win32 BOOL.
            /// </summary>
            [DllImport("Gpedit.dll", EntryPoint = "CreateGPOLink", SetLastError = true)]
            public static extern int CreateGPOLink(
                [MarshalAs(UnmanagedType.BStr)] string gpoPath,
                [MarshalAs(UnmanagedType.BStr)] string containerPath,
                [MarshalAs(UnmanagedType.Bool)] bool lastInList
            );
        }

        /// <summary>
        /// Creates the GPO link.
        /// </summary>
        /// <param name="gpoPath">The path of the GPO to link.</param>
        /// <param name="containerPath">The path of the domain/site/ou to link to.</param>
        /// <param name="lastInList">if set to <c>true</c> [last in list].</param>
        public void GreateGPOLink(string gpoPath, string containerPath, bool lastInList)
        {
            var result = NativeMethods.CreateGPOLink(gpoPath, containerPath, lastInList);

            // The message shows the code in hex, while ErrorCode keeps the raw value.
            if (result != 0)
                throw new COMException(string.Format(CultureInfo.InvariantCulture, "Could not link GPO to path '{0}', error is {1:X}", gpoPath, result), result);
        }
    }
}
