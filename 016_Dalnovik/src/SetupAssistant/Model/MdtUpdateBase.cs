/*
 * Shared base for edits to an MDT task sequence XML tree. Subclasses implement Update and call
 * GetTaskSequenceGroups to find group elements at any depth whose phase, read by GetGroupPhase,
 * equals a given name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Dalnovik.SetupAssistant.Model
{
    public abstract class MdtUpdateBase
    {
        public abstract bool Update(XContainer taskSequence);

        protected static IEnumerable<XElement> GetTaskSequenceGroups(XContainer taskSequence, string groupName)
        {
            var groups = taskSequence.Descendants("group").Where(node => GetGroupPhase(node).Equals(groupName));
            return groups;
        }

        protected static string GetGroupPhase(XElement group)
        {
            var condition = group.Element("condition");
            if (condition == null)
            {
                return string.Empty;
            }

            var expression = condition.Element("expression");
            if (expression == null)
            {
                return string.Empty;
            }

            // A group has a phase only when its condition/expression holds exactly one variable
            // named Value. That variable's text is the phase. Any other shape yields an empty
            // string, which never matches a non-empty name.
            var variables = expression.Elements("variable");
            var validVariables = variables.Where(variable => variable.HasAttributes && variable.Attributes("name").FirstOrDefault().Value.Equals("Value"));

            if (validVariables.Count() != 1)
            {
                return string.Empty;
            }

            return validVariables.First().Value;
        }
    }
}
