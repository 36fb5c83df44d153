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
        Warning
    }
}
