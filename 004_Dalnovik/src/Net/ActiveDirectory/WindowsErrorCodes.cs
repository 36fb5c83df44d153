namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// Win32 error codes the directory calls return.
	/// </summary>
	public enum WindowsErrorCodes
	{
		NO_ERROR = 0
	}
}
