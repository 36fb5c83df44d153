using System;

namespace Dalnovik.Exceptions
{
    /// <summary>
    /// This exception is to be used when the licence does not let a command run; the message tells
    /// why.
    /// </summary>
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}
