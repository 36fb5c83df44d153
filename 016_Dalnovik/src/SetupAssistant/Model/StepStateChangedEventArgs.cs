/*
 * Carries the new StepState when an event reports that a step's state has changed.
 */
using System;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Model
{
    public class StepStateChangedEventArgs : EventArgs
    {
        public StepStateChangedEventArgs(StepState stepState)
        {
            StepState = stepState;
        }

        public StepState StepState { get; private set; }
    }
}
