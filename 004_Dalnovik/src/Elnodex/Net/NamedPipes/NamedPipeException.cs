/*
 * Exception the named pipe classes throw when a Win32 call fails.
 */
using System;

namespace Elnodex.Net.NamedPipes
{
    public class NamedPipeException : ApplicationException
    {
        public NamedPipeException()
            : base()
        {
        }
    }
}
