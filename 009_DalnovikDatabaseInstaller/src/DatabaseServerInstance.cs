/*
 * Immutable description of a SQL Server instance: its name, its version as text, and whether it is
 * clustered. ToString returns the instance name, so lists of instances display that name.
 */
namespace Dalnovik.DatabaseInstaller
{
    public class DatabaseServerInstance
    {
        public DatabaseServerInstance(string serverInstanceName, string version, bool isClustered)
        {
            this.ServerInstanceName = serverInstanceName;
            this.Version = version;
            this.IsClustered = isClustered;
        }

        public string ServerInstanceName { get; private set; }

        public string Version { get; private set; }

        public bool IsClustered { get; private set; }

        public override string ToString()
        {
            return ServerInstanceName;
        }
    }
}
