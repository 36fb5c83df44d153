/*
 * Raised when creating an installer advertisement script fails. It derives from SetupException.
 */
namespace Dalnovik.Setup
{
    public class WindowsInstallerAdvertisementScriptCreationFailed: SetupException
    {
        public WindowsInstallerAdvertisementScriptCreationFailed(string message)
            : base(message)
        { }
    }
}
