using System;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Names the StepType a step class implements; ProductParser registers each marked StepBase
    /// class of this assembly for its type. Not inherited, so a class derived from a step class
    /// registers only under its own attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class StepCommandAttribute : Attribute
    {
        public StepCommandAttribute(StepType stepType)
        {
            StepType = stepType;
        }

        public StepType StepType { get; private set; }
    }
}
