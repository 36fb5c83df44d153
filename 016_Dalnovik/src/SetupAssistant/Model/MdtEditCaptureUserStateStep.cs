/*
 * Makes sure the Capture User State step inside the task sequence's REFRESH group has a condition
 * element, and adds a stock one from resources when none exists. Update first takes the first
 * PREINSTALL group, then requires exactly one REFRESH group beneath it, then finds the step by its
 * exact name attribute. The XML is changed in place. The result is true only when an element was
 * added, so a second call on the same document returns false.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model.Resources;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Adds the condition to the step Capture User State
    /// </summary>
    public class MdtEditCaptureUserStateStep : MdtUpdateBase
    {
        public override bool Update(XContainer taskSequence)
        {
            Tracer.LogEntrance(taskSequence);
            var ret = false;

            try
            {
                var preinstallations = GetTaskSequenceGroups(taskSequence, "PREINSTALL").FirstOrDefault();
                // If no PREINSTALL group exists, this lookup receives null and throws; the catch
                // below logs it and the method returns false.
                var refreshGroups = GetTaskSequenceGroups(preinstallations, "REFRESH");

                if (refreshGroups.Count() != 1)
                {
                    Tracer.Log("No refresh node found");
                    return Tracer.LogExit(false);
                }
                // Elements over the single REFRESH group yields only its direct step children, and
                // the first one with a matching name is used.
                var refreshNode = refreshGroups.Elements("step").Where(node => IsRightStepNode(node, "Capture User State")).FirstOrDefault();

                if (refreshNode == null)
                {
                    Tracer.Log("No capture user state node found");
                    return Tracer.LogExit(false);
                }

                var userStateConditionNode = refreshNode.Elements("condition").Select(node => node).FirstOrDefault();
                if (userStateConditionNode == null)
                {
                    Tracer.Log("No condition element found, adding element");
                    var userStateCondition = XElement.Parse(Resources.Resources.TaskSequenceCaptureUserStateCondition);
                    refreshNode.Add(userStateCondition);
                    ret = true;
                }
            }
            catch (Exception e)
            {
                Tracer.Log(e);
            }

            return Tracer.LogExit(ret);
        }

        private static bool IsRightStepNode(XElement node, string stepName)
        {
            if (!node.HasAttributes)
            {
                return false;
            }

            var attribute = node.Attribute("name");

            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            {
                return false;
            }

            var textualData = attribute.Value;

            // The comparison is ordinal and case-sensitive.
            return textualData.Equals(stepName);
        }
    }
}
