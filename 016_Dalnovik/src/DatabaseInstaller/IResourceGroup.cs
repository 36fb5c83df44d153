/*
 * Declares a source of installation scripts grouped into base, trigger, procedure and view sets,
 * each returned as a sequence.
 */
using System.Collections.Generic;

namespace Dalnovik.DatabaseInstaller
{
    interface IResourceGroup
    {
        IEnumerable<Script> GetRequiredBaseScripts();

        IEnumerable<Script> GetTriggerScripts();

        IEnumerable<Script> GetProcedureScripts();

        IEnumerable<Script> GetViewScripts();
    }
}
