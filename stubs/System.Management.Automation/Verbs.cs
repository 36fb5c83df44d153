// Stands in for the standard verb names of Windows PowerShell's System.Management.Automation; only the verbs the
// project's cmdlets name.
namespace System.Management.Automation
{
    /// <summary>
    /// Common verbs.
    /// </summary>
    public static class VerbsCommon
    {
        public const string Get = "Get";
    }

    /// <summary>
    /// Communication verbs.
    /// </summary>
    public static class VerbsCommunications
    {
        public const string Send = "Send";
    }

    /// <summary>
    /// Data verbs.
    /// </summary>
    public static class VerbsData
    {
        public const string Update = "Update";
    }

    /// <summary>
    /// Diagnostic verbs.
    /// </summary>
    public static class VerbsDiagnostic
    {
        public const string Ping = "Ping";
    }

    /// <summary>
    /// Life cycle verbs. Start and Restart are where the cmdlets that name VerbsCommon.Start and
    /// VerbsCommon.Restart find them once corrected.
    /// </summary>
    public static class VerbsLifecycle
    {
        public const string Invoke = "Invoke";

        public const string Restart = "Restart";

        public const string Start = "Start";
    }
}
