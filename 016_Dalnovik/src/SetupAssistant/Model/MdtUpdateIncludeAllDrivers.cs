/*
 * Sets the DriverInjectionMode variable to ALL in the BDD_InjectDrivers steps of the single
 * PREINSTALL group. It returns true only when the value was changed. It returns false when the
 * group is not unique, when there is no inject step, or when the value is already ALL. Exceptions
 * are logged and also give false.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model.Resources;

namespace Dalnovik.SetupAssistant.Model
{
    public class MdtUpdateIncludeAllDrivers : MdtUpdateBase
    {
        #region Overrides of MdtUpdateBase

        public override bool Update(XContainer taskSequence)
        {
            Tracer.LogEntrance();

            bool res = false;

            try
            {
                var taskSequenceGroups = GetTaskSequenceGroups(taskSequence, "PREINSTALL");

                if (taskSequenceGroups.Count() != 1)
                    return Tracer.LogExit(false);   // Task sequence structure is different - we cannot patch it

                var preinstallStepGroup = taskSequenceGroups.Single();

                var injectDriversSteps = preinstallStepGroup.Descendants("step").Where(node => node.Attribute("type") != null && ((string)node.Attribute("type")).Equals("BDD_InjectDrivers"));

                if (!injectDriversSteps.Any())
                    return Tracer.LogExit(false);

                // Single searches the variables of all inject steps together. Zero matches or more
                // than one match throws, and so does a variable with no property attribute; the
                // catch below turns each of these into false.
                var injectAllDriversSetting = injectDriversSteps.Descendants("defaultVarList").Descendants("variable").Single(variable => ((string)variable.Attribute("property")).Equals("DriverInjectionMode"));

                if (injectAllDriversSetting.Value.Equals("ALL"))    // No need to change it: this is how we need it
                    return Tracer.LogExit(false);

                // Changes only the loaded XML. Saving is left to the caller.
                injectAllDriversSetting.SetValue("ALL");

                res = true;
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
