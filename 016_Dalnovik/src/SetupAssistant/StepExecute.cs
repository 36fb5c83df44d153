/*
 * Names a step path and whether that step executes before, rather than after, something else.
 */
namespace Dalnovik.SetupAssistant
{
    public class StepExecute
    {
        public string StepPath { get; set; }

        public bool ExecuteBefore { get; set; }
    }
}
