/*
 * Inserts a "Lock Screen" step at the start of the single STATERESTORE group and an "Unlock
 * Screen" step at its end. Each insert happens only if no step with that exact name is already
 * there, so a second run changes nothing and returns false. The result is true when at least one
 * step was added. Exceptions inside the try are logged, and whatever result was reached before the
 * failure is returned.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model.Resources;

namespace Dalnovik.SetupAssistant.Model
{
    public class MdtEnableLockScreenFeature : MdtUpdateBase
    {
        #region Overrides of MdtUpdateBase

        public override bool Update(XContainer taskSequence)
        {
            // Both resource fragments are parsed outside the try, so a malformed resource throws
            // to the caller instead of being logged.
            var addLockScreen = XElement.Parse(Resources.Resources.TaskSequenceUpdateLockScreen);
            var addUnLockScreen = XElement.Parse(Resources.Resources.TaskSequenceUpdateUnLockScreen);

            var res = false;

            try
            {
                var taskSequenceGroups = GetTaskSequenceGroups(taskSequence, "STATERESTORE");

                const string lockScreenStepName = @"Lock Screen";
                const string unLockScreenStepName = @"Unlock Screen";

                // Zero or several STATERESTORE groups both give false with no change.
                if (taskSequenceGroups.Count() != 1)
                    return Tracer.LogExit(false);   // Task sequence structure is different - we cannot patch it

                var stateRestoreGroup = taskSequenceGroups.Single();

                var lockScreenStepsCount = stateRestoreGroup.Elements("step").Where(node => IsRightStepNode(node, lockScreenStepName)).FirstOrDefault();

                if (lockScreenStepsCount == null)
                {
                    // AddFirst places the lock step ahead of every existing restore step.
                    stateRestoreGroup.AddFirst(addLockScreen);
                    res = true;
                }

                var unLockScreenStepsCount = stateRestoreGroup.Elements("step").Where(node => IsRightStepNode(node, unLockScreenStepName)).FirstOrDefault();

                if (unLockScreenStepsCount == null)
                {
                    // Add appends, so the unlock step runs after every other step in the group.
                    stateRestoreGroup.Add(addUnLockScreen);
                    res = true;
                }

            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
            }

            return Tracer.LogExit(res);
        }

        /// <summary>
        /// Matches on the name attribute with an ordinal, case-sensitive comparison. A node with no
        /// attributes, or with an empty name, never matches.
        /// </summary>
        private static bool IsRightStepNode(XElement node, string stepName)
        {
            if (!node.HasAttributes)
                return false;

            var nameAttribute = node.Attribute("name");

            if (nameAttribute == null || String.IsNullOrEmpty(nameAttribute.Value))
                return false;

            var nameValue = nameAttribute.Value;

            return nameValue.Equals(stepName);
        }

        #endregion
    }
}
