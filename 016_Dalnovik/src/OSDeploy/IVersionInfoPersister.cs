/*
 * Adds saving of a DirectoryVersionInfo to the loading inherited from IVersionInfoReader.
 */
namespace Dalnovik.OSDeploy
{
    public interface IVersionInfoPersister : IVersionInfoReader
    {
        void SaveDirectoryVersionInfo(DirectoryVersionInfo versionInfo);
    }
}
