/*
 * Immutable record of one database server instance: its name, a version string and a clustered
 * flag, all set once in the constructor.
 */
namespace Dalnovik.DatabaseInstaller
{
    public class DatabaseServerInstance
    {
        public DatabaseServerInstance(string serverInstanceName, string version, bool isClustered)
        {
            ServerInstanceName = serverInstanceName;
            Version = version;
            IsClustered = isClustered;
        }

        public string ServerInstanceName { get; private set; }

        public string Version { get; private set; }

        public bool IsClustered { get; private set; }

        /// <summary>
        /// Returns the instance name alone, leaving out version and clustering.
        /// </summary>
        public override string ToString()
        {
            return ServerInstanceName;
        }
    }
}
