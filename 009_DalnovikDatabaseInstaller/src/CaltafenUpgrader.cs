/*
 * Selects the numbered update scripts that bring an existing database from its current version
 * onward. The constructor loads every resource whose name contains "Update." and the database
 * type, then orders them by the version pair embedded in the name. GetRequiredBaseScripts keeps
 * the scripts whose from-version is at least the stored database version. The view, trigger and
 * procedure lists are always empty, so the upgrader contributes only to the base phase.
 */
using System.Text.RegularExpressions;

namespace Dalnovik.DatabaseInstaller
{
    using System.Collections.Generic;
    using Dalnovik.Diagnostics;

    internal class CaltafenUpgrader : IResourceGroup
    {
        private readonly DatabaseBase _database;

        private readonly List<Script> _allUpdateScripts;

        public CaltafenUpgrader(DatabaseBase database)
        {
            _database = database;
            _allUpdateScripts = _database.GetScriptsFromResource("Update.", false);
            // Sort by the numeric from-version, then the numeric to-version, so that version
            // numbers of different width are ordered by value.
            _allUpdateScripts.Sort((a, b) =>
            {
                var byFrom = GetUpdateFromVersion(a.FullName).CompareTo(GetUpdateFromVersion(b.FullName));
                return byFrom != 0 ? byFrom : GetUpdateToVersion(a.FullName).CompareTo(GetUpdateToVersion(b.FullName));
            });
        }

        internal int? HighestScriptVersion
        {
            get
            {
                // Requires at least one update script. After sorting, the last entry has the
                // highest from-version, and its to-version is the value reported.
                var highestScript = _allUpdateScripts[_allUpdateScripts.Count - 1];
                var onToVersion = GetUpdateToVersion(highestScript.FullName);
                return onToVersion;
            }
        }


        public IEnumerable<Script> GetRequiredBaseScripts()
        {
            var databaseVersion = _database == null ? 0 : _database.DatabaseVersion;
            var result = new List<Script>();

            foreach (Script script in _allUpdateScripts)
            {
                var updateFrom = GetUpdateFromVersion(script.FullName);
                // Example: with database version 1200 and scripts 1100-1200, 1200-1300 and
                // 1300-1400, the first is skipped and the other two are kept in sorted order. A
                // database without soDatabaseInformation reads as version 0, so every update
                // script is kept.
                if (updateFrom >= databaseVersion)
                {
                    result.Add(script);
                }
            }
            return result;
        }

        public IEnumerable<Script> GetTriggerScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(new List<Script>());
        }

        public IEnumerable<Script> GetProcedureScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(new List<Script>());
        }

        public IEnumerable<Script> GetViewScripts()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(new List<Script>());
        }

        private static int GetUpdateFromVersion(string resourceName)
        {
            // Matches the first run of 4 or 5 digits, a hyphen, and another 4 or 5 digits;
            // "1200-1300" yields 1200. If a name contains no such pair, matches[0] throws.
            var rg = new Regex("(\\d{4,5})\\-\\d{4,5}");
            var matches = rg.Matches(resourceName);
            var version = int.Parse(matches[0].Groups[1].Value);
            return version;
        }

        private static int GetUpdateToVersion(string resourceName)
        {
            // Uses the same pattern with the second number captured, so "1200-1300" yields 1300.
            var rg = new Regex("\\d{4,5}\\-(\\d{4,5})");
            var matches = rg.Matches(resourceName);
            var version = int.Parse(matches[0].Groups[1].Value);
            return version;
        }
    }
}
