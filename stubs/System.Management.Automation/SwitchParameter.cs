// Stands in for SwitchParameter of Windows PowerShell's System.Management.Automation: the type of a parameter
// that is on when named (-Force) or set with a colon value (-Force:$false).
namespace System.Management.Automation
{
    /// <summary>
    /// A flag parameter; converts to and from bool.
    /// </summary>
    public struct SwitchParameter
    {
        private readonly bool _isPresent;

        internal SwitchParameter(bool isPresent)
        {
            _isPresent = isPresent;
        }

        public bool ToBool()
        {
            return _isPresent;
        }

        public static implicit operator bool(SwitchParameter switchParameter)
        {
            return switchParameter._isPresent;
        }

        public static implicit operator SwitchParameter(bool value)
        {
            return new SwitchParameter(value);
        }
    }
}
