/*
 * Lists the kinds of account a SID can belong to, as the LSA reports them. Members after User take
 * consecutive values, so Group is 2.
 */
namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa379601%28v=vs.85%29.aspx
    internal enum SidNameUse
    {
        /// <summary>
        /// The native values start at 1.
        /// </summary>
        User = 1,
        Group,
        Domain,
        Alias,
        WellKnownGroup,
        DeletedAccount,
        Invalid,
        Unknown,
        Computer,
        Label
    }
}
