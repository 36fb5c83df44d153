using System.Runtime.InteropServices;

namespace Dalnovik.Bits
{
	public partial class BitsJob
	{
		#region Nested type: BackgroundCopyManager

		/// <summary>
		/// The BITS manager coclass (BITS 1.0 and 1.2); creating it starts the service's manager
		/// object, which is then used through IBackgroundCopyManager.
		/// </summary>
		[ComImport, Guid("4991d34b-80a1-4291-83b6-3328366b9097")]
		private class BackgroundCopyManager
		{
		}

		#endregion

		#region Nested type: BackgroundCopyManager1_5

		/// <summary>
		/// The BITS 1.5 manager coclass.
		/// </summary>
		[ComImport, Guid("f087771f-d74f-4c1a-bb8a-e16aca9124ea")]
		private class BackgroundCopyManager1_5
		{
		}

		#endregion

		#region Nested type: BackgroundCopyManager2_0

		/// <summary>
		/// The BITS 2.0 manager coclass.
		/// </summary>
		[ComImport, Guid("6d18ad12-bde3-4393-b311-099c346e6df9")]
		private class BackgroundCopyManager2_0
		{
		}

		#endregion
	}
}
