namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// An Output property of a step: a fixed Value, or else the input property PropertyName of the
    /// step at StepPath.
    /// </summary>
    public class OutputProperty
    {
        public string Id { get; set; }

        public string StepPath { get; set; }

        public string PropertyName { get; set; }

        public string Value { get; set; }
    }
}
