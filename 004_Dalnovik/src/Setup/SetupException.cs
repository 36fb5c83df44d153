/*
 * Base type for the setup errors in this namespace; it carries only a message.
 */
using System;

namespace Dalnovik.Setup
{
    public class SetupException : ApplicationException
    {
        public SetupException(string message) : base(message)
        {
        }
    }
}
