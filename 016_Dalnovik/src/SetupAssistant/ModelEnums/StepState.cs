namespace Dalnovik.SetupAssistant.ModelEnums
{
    /// <summary>
    /// Unknown is first, so a default-initialised state reads as Unknown.
    /// </summary>
    public enum StepState
    {
        Unknown,
        Working,
        Verifying,
        Error,
        Success,
        RequiresAttention,
        RequiresAttentionOptional,
        Warning,
        /// <summary>
        /// The names the setup assistant's views use: a step not yet validated, a step whose action
        /// is waiting to be run, and a step that succeeded (so needs no run).
        /// </summary>
        NotReady = Unknown,
        Ready = RequiresAttention,
        Completed = Success,
        StepNotNeeded = Success
    }
}
