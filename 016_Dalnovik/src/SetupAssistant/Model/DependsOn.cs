namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// A step's dependency on the step at StepPath: the step may run once that one succeeds, and is
    /// validated again then when ValidateOnSuccess is set. A PropertiesOnly dependency only takes
    /// properties from it and revalidates on each of its validations.
    /// </summary>
    public class DependsOn
    {
        public string StepPath { get; set; }

        public bool ValidateOnSuccess { get; set; }

        public bool PropertiesOnly { get; set; }
    }
}
