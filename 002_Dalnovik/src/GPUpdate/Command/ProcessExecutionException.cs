/*
 * Exception raised by the local run-executable command when the started process exits with a
 * non-zero code. It follows the usual set of exception constructors, including the serialization
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.GPUpdate.Command
{
    [Serializable]
    public sealed class ProcessExecutionException : Exception
    {
        #region Construction

        public ProcessExecutionException()
        {
        }

        public ProcessExecutionException(string message) : base(message)
        {
        }

        public ProcessExecutionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Private because the class is sealed; serialization still reaches it by reflection.
        /// </summary>
        private ProcessExecutionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
