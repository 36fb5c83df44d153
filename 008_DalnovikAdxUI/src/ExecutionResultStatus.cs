namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Where the command stands on one computer of the execution page.
    /// </summary>
    public enum ExecutionResultStatus
    {
        InProgress,
        Succeeded,
        Failed
    }
}
