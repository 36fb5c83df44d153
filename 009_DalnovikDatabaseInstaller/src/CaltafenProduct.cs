/*
 * Represents one installable product within a database, identified by a name that prefixes its
 * embedded script resources. Base and data scripts are offered only while the product's evidence
 * table is missing. Trigger, procedure and view scripts are offered on every run and are marked as
 * having dependencies, so the executor can order them.
 */
namespace Dalnovik.DatabaseInstaller
{
    using System.Collections.Generic;
    using Dalnovik.Diagnostics;

    internal class CaltafenProduct : IResourceGroup
    {
        private readonly DatabaseBase _database;

        private readonly string _evidenceTableName;

        private readonly string _name;

        public CaltafenProduct(string name, string evidenceTableName, DatabaseBase database)
        {
            _name = name;
            _evidenceTableName = evidenceTableName;
            _database = database;
        }

        private bool IsInstalled
        {
            // Not cached, so every access runs a query against the database.
            get { return _database.TableExists(_evidenceTableName); }
        }

        public IEnumerable<Script> GetRequiredBaseScripts()
        {
            var result = new List<Script>();
            if (!IsInstalled)
            {
                // With the name Deploy, the filters are "Deploy.DeployBase.sql" and
                // "Deploy.DeployData.sql", and Base scripts are added before Data scripts. Neither
                // set is marked with dependencies, so they run in this order during the executor's
                // first pass.
                result.AddRange(_database.GetScriptsFromResource(string.Format("{0}.{0}Base.sql", _name), false));
                result.AddRange(_database.GetScriptsFromResource(string.Format("{0}.{0}Data.sql", _name), false));
            }

            return result;
        }

        public IEnumerable<Script> GetTriggerScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(_database.GetScriptsFromResource(string.Format("{0}.Triggers", _name), true));
        }

        public IEnumerable<Script> GetProcedureScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(_database.GetScriptsFromResource(string.Format("{0}.Procedures", _name), true));
        }

        public IEnumerable<Script> GetViewScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(_database.GetScriptsFromResource(string.Format("{0}.Views", _name), true));
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
