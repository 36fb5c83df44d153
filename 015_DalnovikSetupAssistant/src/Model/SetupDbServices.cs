using System.Collections.Generic;
using System.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// The SQL Server look-ups of the database dialogs, through the database installer's services.
    /// </summary>
    public static class SetupDbServices
    {
        /// <summary>
        /// The names of the SQL Server instances ("SERVER\INSTANCE") on this computer, or on the
        /// network when localServersOnly is false, sorted.
        /// </summary>
        public static List<string> GetDatabaseServerInstanceNames(bool localServersOnly)
        {
            Tracer.LogEntrance(localServersOnly);
            var names = DatabaseInstaller.Services.GetDatabaseServerInstances(localServersOnly).Select(instance => instance.ServerInstanceName).OrderBy(name => name).ToList();
            return Tracer.LogExit(names);
        }
    }
}
