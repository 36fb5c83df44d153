/*
 * Loads a DirectoryVersionInfo without arguments, so each implementation fixes where it comes
 * from.
 */
namespace Dalnovik.OSDeploy
{
    public interface IVersionInfoReader
    {
        DirectoryVersionInfo LoadDirectoryVersionInfo();
    }
}
