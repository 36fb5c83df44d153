// Stands in for the error and progress types of Windows PowerShell's System.Management.Automation: the records a
// cmdlet writes to the error stream or throws as terminating errors, and the exceptions the engine raises.
using System;

namespace System.Management.Automation
{
    /// <summary>
    /// The kinds of error the project's cmdlets report, and ParserError for script syntax.
    /// </summary>
    public enum ErrorCategory
    {
        NotSpecified,
        InvalidArgument,
        NotImplemented,
        ObjectNotFound,
        OperationStopped,
        ParserError,
        PermissionDenied,
        ResourceUnavailable,
        FromStdErr
    }

    /// <summary>
    /// One error: the exception, an identifier, its category and the object it concerns.
    /// </summary>
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            Exception = exception;
            FullyQualifiedErrorId = errorId;
            Category = errorCategory;
            TargetObject = targetObject;
        }

        internal Exception Exception { get; private set; }

        /// <summary>
        /// The error id; once a cmdlet writes the record, followed by "," and the cmdlet's type name.
        /// </summary>
        internal string FullyQualifiedErrorId { get; private set; }

        internal object TargetObject { get; private set; }

        internal ErrorCategory Category { get; private set; }

        /// <summary>
        /// The name of the command that wrote the record, used when the record is shown.
        /// </summary>
        internal string CommandName { get; private set; }

        /// <summary>
        /// The exception's message.
        /// </summary>
        public override string ToString()
        {
            return Exception.Message;
        }

        internal void SetCommand(string commandName, Type commandType)
        {
            if (CommandName == null)
            {
                CommandName = commandName;
                FullyQualifiedErrorId = FullyQualifiedErrorId + "," + commandType.FullName;
            }
        }
    }

    /// <summary>
    /// A progress report of a long-running activity.
    /// </summary>
    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }

        internal int ActivityId { get; private set; }

        internal string Activity { get; private set; }

        internal string StatusDescription { get; private set; }
    }

    /// <summary>
    /// A snap-in that is not registered, cannot be loaded or is already added.
    /// </summary>
    public class PSSnapInException : Exception
    {
        internal PSSnapInException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A terminating error: it ends the pipeline and carries the error record.
    /// </summary>
    internal class RuntimeException : Exception
    {
        public RuntimeException(ErrorRecord errorRecord)
            : base(errorRecord.Exception.Message, errorRecord.Exception)
        {
            ErrorRecord = errorRecord;
        }

        public ErrorRecord ErrorRecord { get; private set; }

        /// <summary>
        /// A terminating error raised by the engine itself (syntax, binding, unknown command).
        /// </summary>
        public static RuntimeException Create(string message, string errorId, ErrorCategory category, object target)
        {
            return new RuntimeException(new ErrorRecord(new InvalidOperationException(message), errorId, category, target));
        }
    }

    /// <summary>
    /// Thrown into a cmdlet that writes after its pipeline was asked to stop.
    /// </summary>
    internal sealed class PipelineStoppedException : RuntimeException
    {
        public PipelineStoppedException()
            : base(new ErrorRecord(new OperationCanceledException("The pipeline has been stopped."), "PipelineStopped", ErrorCategory.OperationStopped, null))
        {
        }
    }
}
