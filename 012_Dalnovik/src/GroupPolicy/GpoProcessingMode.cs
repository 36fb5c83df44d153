namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Provides group policy object processing mode information.
    /// </summary>
    public enum GpoProcessingMode
    {
        /// <summary>
        /// Processing takes place synchronously.
        /// </summary>
        Foreground,

        /// <summary>
        /// Processing takes place synchronously with respect to user login.
        /// </summary>
        AsyncForeground,

        /// <summary>
        /// Processing takes place asynchronously.
        /// </summary>
        Background,
    }
}
