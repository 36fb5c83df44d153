using System;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Where the work on one computer stands.
    /// </summary>
    public enum AdxProgressStatus
    {
        InProgress,
        Succeeded,
        Failed
    }

    /// <summary>
    /// One report of a computer command about one computer: the UI's result row of that computer
    /// takes the status and the message.
    /// </summary>
    public class AdxProgressEventArgs : EventArgs
    {
        public AdxProgressEventArgs(ADComputer computer, AdxProgressStatus status, string message)
        {
            Computer = computer;
            Status = status;
            Message = message;
        }

        public ADComputer Computer { get; private set; }

        public AdxProgressStatus Status { get; private set; }

        /// <summary>
        /// The text shown for the computer; may be null when the status says it all.
        /// </summary>
        public string Message { get; private set; }
    }
}
