/*
 * Runs the task sequence patchers over every Caltafen-template task sequence under the MDT root.
 * GetNeedsUpdate stops at the first sequence that would change; Update patches and saves each
 * sequence in turn. Both methods record the sequence being processed so that a failure is rethrown
 * with its name.
 */
using System;
using System.Globalization;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    public class MdtUpdater
    {
        private readonly string _mdtRoot;

        #region Constructors

        public MdtUpdater(string mdtRoot)
        {
            _mdtRoot = mdtRoot;
        }

        #endregion

        public bool GetNeedsUpdate()
        {
            Tracer.LogEntrance();

            string current = string.Empty;
            bool needsUpdate = false;

            try
            {
                // A new updater is built on each call, so TaskSequences.xml is read again and any
                // edits since the last call are picked up.
                var updater = new MdtTaskSequencesUpdater(_mdtRoot);

                foreach (var mdtTaskSequenceInfo in updater.CaltafenDeploymentMdtTaskSequencesInfo)
                {
                    current = mdtTaskSequenceInfo.ToString();

                    needsUpdate = updater.GetNeedsUpdate(mdtTaskSequenceInfo);

                    if (needsUpdate)
                    {
                        Tracer.Log("Task sequence '{0}' needs update", mdtTaskSequenceInfo);
                        // Stops at the first sequence that needs an update; later sequences are
                        // not checked.
                        break;
                    }

                    Tracer.Log("Task sequence '{0}' is up to date", mdtTaskSequenceInfo);
                }
            }
            catch (Exception ex)
            {
                // Current holds the sequence that failed, or is empty if construction of the
                // updater failed.
                var message = string.Format(CultureInfo.InvariantCulture, "Failed to determine if MDT task sequence '{0}' needs update", current);
                throw new Exception(message, ex);
            }
            finally
            {
                // Logs the exit even when an exception is being rethrown.
                Tracer.LogExit(needsUpdate);
            }

            return needsUpdate;
        }

        public void Update()
        {
            Tracer.LogEntrance();

            string current = string.Empty;

            try
            {
                var updater = new MdtTaskSequencesUpdater(_mdtRoot);

                foreach (var mdtTaskSequenceInfo in updater.CaltafenDeploymentMdtTaskSequencesInfo)
                {
                    current = mdtTaskSequenceInfo.ToString();
                    // The first failure ends the loop, so sequences after it are not updated. Ones
                    // already saved keep their changes.
                    updater.Update(mdtTaskSequenceInfo);
                }
            }
            catch (Exception ex)
            {
                var message = string.Format(CultureInfo.InvariantCulture, "Failed to update task sequence '{0}'.", current);
                throw new Exception(message, ex);
            }
            finally
            {
                Tracer.LogExit();
            }
        }
    }
}
