using System;

namespace Dalnovik.Exceptions
{
    /// <summary>
    /// This exception is to be used when no license is stored where the product looks for it.
    /// </summary>
    public class LicenseMissingException : Exception
    {
        public LicenseMissingException() : base("License missing") { }
        public LicenseMissingException(string message) : base(message) { }
    }
}
