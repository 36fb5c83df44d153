/*
 * Raised when the installer engine is not supported; a SetupException subtype.
 */
namespace Dalnovik.Setup
{
    public class WindowsInstallerEngineNotSupportedException : SetupException
    {
        public WindowsInstallerEngineNotSupportedException(string message) : base(message)
        {
        }
    }
}
