using System;
using System.Linq;
using System.Xml.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Switches on the Windows Update steps (before and after the applications are installed) of
    /// the state restore group, which MDT's templates add switched off.
    /// </summary>
    public class MdtUpdateWindowsUpdate : MdtUpdateBase
    {
        #region Overrides of MdtUpdateBase

        public override bool Update(XContainer taskSequence)
        {
            Tracer.LogEntrance();

            var res = false;

            try
            {
                var taskSequenceGroups = GetTaskSequenceGroups(taskSequence, "STATERESTORE");

                if (taskSequenceGroups.Count() != 1)
                    return Tracer.LogExit(false);   // Task sequence structure is different - we cannot patch it

                var windowsUpdateSteps = taskSequenceGroups.Single().Descendants("step")
                    .Where(node => ((string)node.Attribute("name") ?? string.Empty).StartsWith("Windows Update", StringComparison.Ordinal));

                foreach (var step in windowsUpdateSteps)
                {
                    if ((string)step.Attribute("disable") == "true")
                    {
                        step.SetAttributeValue("disable", "false");
                        res = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
            }

            return Tracer.LogExit(res);
        }

        #endregion
    }
}
