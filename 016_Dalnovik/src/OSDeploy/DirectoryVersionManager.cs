using Dalnovik.Diagnostics;

namespace Dalnovik.OSDeploy
{
    /// <summary>
    /// Raises the version of a deployment directory through the persister that keeps it.
    /// </summary>
    public class DirectoryVersionManager
    {
        private readonly IVersionInfoPersister _persister;

        public DirectoryVersionManager(IVersionInfoPersister persister)
        {
            _persister = persister;
        }

        public void IncrementSourceVersion()
        {
            Tracer.LogEntrance();
            var versionInfo = _persister.LoadDirectoryVersionInfo();
            versionInfo.SourceVersion++;
            _persister.SaveDirectoryVersionInfo(versionInfo);
            Tracer.LogExit();
        }
    }
}
