/*
 * Runs a list of scripts against a database in passes. Each pass runs, in list order, every script
 * whose dependencies have already run, records its object name and reports progress; the rest are
 * retried in the next pass. A script can therefore depend on one that ran earlier in the same
 * pass. The public entry disconnects the database afterwards, whether or not the run succeeded.
 */
using System.Collections.Generic;
using Dalnovik.Diagnostics;

namespace Dalnovik.DatabaseInstaller
{
    using System;

    internal class ScriptExecutor
    {
        public static void ExecuteScripts(DatabaseBase database, ICollection<Script> scripts, ProgressChanged progressChanged)
        {
            try
            {
                // The progress total is the full script count, so the fraction reaches 1 once
                // every script has run.
                ExecuteScripts(scripts, database, new ScriptNameHashSet(), new ProgressManager(progressChanged, scripts.Count));
            }
            finally
            {
                database.Disconnect();
            }
        }

        private static void ExecuteScripts(ICollection<Script> scripts, DatabaseBase database, ScriptNameHashSet executedScripts, ProgressManager progressManager)
        {
            Tracer.LogEntrance(scripts, database, executedScripts, progressManager);

            if (scripts.Count > 0)
            {
                var remainingScripts = new List<Script>();

                foreach (Script script in scripts)
                {
                    if (script.CanExecute(executedScripts))
                    {
                        database.RunSqlScript(script.Content);
                        // A script is recorded only after it succeeds; a failing script throws out
                        // of every pass and stops the run. Recording a second script with the same
                        // object name throws.
                        executedScripts.Add(script);
                        progressManager.IncrementProgress(script.ObjectName + Environment.NewLine);
                    }
                    else
                    {
                        remainingScripts.Add(script);
                    }
                }

                // If a pass runs nothing, the remaining scripts have a missing or circular
                // dependency and can never run.
                if (remainingScripts.Count == scripts.Count)
                {
                    throw new InvalidOperationException("The remaining scripts have a missing or circular dependency.");
                }

                ExecuteScripts(remainingScripts, database, executedScripts, progressManager);
            }

            Tracer.LogExit();
        }
    }
}
