using System.IO;
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik.OSDeploy
{
    /// <summary>
    /// Keeps the version info of a directory in the file version.ini inside it.
    /// </summary>
    public class IniFileVersionInfoPersister : IVersionInfoPersister
    {
        private const string FileName = "version.ini";
        private const string Section = "Version";
        private const string SourceVersionKey = "SourceVersion";

        private readonly IniFile _iniFile;

        public IniFileVersionInfoPersister(string directoryPath)
        {
            _iniFile = new IniFile(Path.Combine(directoryPath, FileName));
        }

        /// <summary>
        /// A file or key that is missing gives version 0.
        /// </summary>
        public DirectoryVersionInfo LoadDirectoryVersionInfo()
        {
            Tracer.LogEntrance();
            var versionInfo = new DirectoryVersionInfo { SourceVersion = _iniFile.ReadInteger(Section, SourceVersionKey, 0) };
            return Tracer.LogExit(versionInfo);
        }

        public void SaveDirectoryVersionInfo(DirectoryVersionInfo versionInfo)
        {
            Tracer.LogEntrance(versionInfo.SourceVersion);
            _iniFile.Write(Section, SourceVersionKey, versionInfo.SourceVersion);
            Tracer.LogExit();
        }
    }
}
