using System;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// A package of an installing step failed to install; the inner exception tells why.
    /// </summary>
    [Serializable]
    public class WindowsInstallerException : Exception
    {
        public WindowsInstallerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
