using System.Collections.Generic;

namespace Dalnovik.DatabaseInstaller
{
    /// <summary>
    /// A set of scripts split by kind so that base scripts can be applied before the triggers,
    /// stored procedures and views that depend on them.
    /// </summary>
    internal interface IResourceGroup
    {
        /// <summary>
        /// Gets all database scripts that need to be applied to a new database before
        /// the triggers, SPs and views.
        /// </summary>
        IEnumerable<Script> GetRequiredBaseScripts();

        /// <summary>
        /// Gets all database triggers scripts.
        /// </summary>
        IEnumerable<Script> GetTriggerScripts();

        /// <summary>
        /// Gets all database stored procedure scripts.
        /// </summary>
        IEnumerable<Script> GetProcedureScripts();

        /// <summary>
        /// Gets all database view scripts.
        /// </summary>
        IEnumerable<Script> GetViewScripts();
    }
}
