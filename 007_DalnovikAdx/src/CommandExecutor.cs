using System;
using System.Management.Automation;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx
{
    /// <summary>
    /// The work of a computer command on one computer, run on a pool thread by ComputerCommandBase.
    /// Everything it writes goes through the cmdlet's queue, and each step it reports (progress,
    /// success, error) also goes to CommandFeedback for a hosting UI.
    /// </summary>
    public abstract class CommandExecutor
    {
        private readonly IThreadedCmdletOutput _cmdletOutput;

        protected CommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer)
        {
            _cmdletOutput = cmdletOutput;
            Computer = computer;
        }

        public ADComputer Computer { get; private set; }

        /// <summary>
        /// The error id of a failure the command does not handle itself.
        /// </summary>
        protected abstract string GenericErrorId { get; }

        protected bool Stopping
        {
            get { return _cmdletOutput.Stopping; }
        }

        protected abstract void Invoke();

        /// <summary>
        /// Runs the work. Nothing may escape a pool thread, so an exception the command does not
        /// handle is reported as this computer's error under GenericErrorId.
        /// </summary>
        public void InvokeExecutor()
        {
            Tracer.LogEntrance(Computer);
            try
            {
                Invoke();
            }
            catch (Exception e)
            {
                WriteComputerError(e, GenericErrorId, ErrorCategory.NotSpecified);
            }
            Tracer.LogExit();
        }

        protected void WriteUIProgress(string message)
        {
            _cmdletOutput.WriteProgress(new ProgressRecord(0, Computer.Name, message));
            CommandFeedback.Report(this, new AdxProgressEventArgs(Computer, AdxProgressStatus.InProgress, message));
        }

        protected void WriteUISuccess()
        {
            WriteUISuccess(null);
        }

        /// <summary>
        /// Reports that the work on this computer succeeded; the message may be null.
        /// </summary>
        protected void WriteUISuccess(string message)
        {
            _cmdletOutput.WriteVerbose(Computer.Name + ": " + (message ?? "Succeeded."));
            CommandFeedback.Report(this, new AdxProgressEventArgs(Computer, AdxProgressStatus.Succeeded, message));
        }

        protected void WriteComputerError(Exception exception, string errorId, ErrorCategory category)
        {
            WriteComputerError(exception, errorId, category, null);
        }

        /// <summary>
        /// Writes a non-terminating error about this computer and reports it failed with the
        /// exception's message, after the prefix (e.g. "Ping: ").
        /// </summary>
        protected void WriteComputerError(Exception exception, string errorId, ErrorCategory category, string prefix)
        {
            Tracer.Log(exception);
            _cmdletOutput.WriteError(new ErrorRecord(exception, errorId, category, Computer));
            CommandFeedback.Report(this, new AdxProgressEventArgs(Computer, AdxProgressStatus.Failed, prefix + exception.Message));
        }

        protected void WriteObject(object sendToPipeline)
        {
            _cmdletOutput.WriteObject(sendToPipeline);
        }

        protected void WriteWarning(string warning)
        {
            _cmdletOutput.WriteWarning(warning);
        }

        protected void WriteVerbose(string text)
        {
            _cmdletOutput.WriteVerbose(text);
        }

        protected void WriteDebug(string debugText)
        {
            _cmdletOutput.WriteDebug(debugText);
        }
    }
}
