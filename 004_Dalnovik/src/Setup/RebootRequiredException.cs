/*
 * Signals that setup finished but a restart is still needed. It can be caught as SetupException.
 */
using System;

namespace Dalnovik.Setup
{
    public class RebootRequiredException : SetupException
    {
        public RebootRequiredException(String message) : base(message)
        {
        }
    }
}
