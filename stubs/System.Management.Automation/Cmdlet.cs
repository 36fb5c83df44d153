// Stands in for Cmdlet, PSCmdlet and SessionState of Windows PowerShell's System.Management.Automation: the base
// classes of the project's cmdlets. The engine's CommandProcessor (Engine/CommandProcessor.cs) drives their life
// cycle and carries what they write.
using System;

namespace System.Management.Automation
{
    /// <summary>
    /// A command: the engine sets its parameters, then calls BeginProcessing, ProcessRecord once for
    /// each pipeline input (or once when it has none) and EndProcessing.
    /// </summary>
    public abstract class Cmdlet
    {
        /// <summary>
        /// The engine's side of this cmdlet while it runs in a pipeline; null otherwise.
        /// </summary>
        internal CommandProcessor Runtime { get; set; }

        /// <summary>
        /// True once the pipeline is asked to stop or has failed; the cmdlet should return soon.
        /// </summary>
        public bool Stopping
        {
            get { return Runtime != null && Runtime.Context.Stopping; }
        }

        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        protected virtual void EndProcessing()
        {
        }

        /// <summary>
        /// Called on the stopping thread when the pipeline is asked to stop.
        /// </summary>
        protected virtual void StopProcessing()
        {
        }

        public void WriteObject(object sendToPipeline)
        {
            GetRuntime().WriteObject(sendToPipeline, false);
        }

        /// <summary>
        /// With enumerateCollection, each element of a collection goes down the pipeline on its own.
        /// </summary>
        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            GetRuntime().WriteObject(sendToPipeline, enumerateCollection);
        }

        /// <summary>
        /// A non-terminating error: the command goes on, as the -ErrorAction parameter allows.
        /// </summary>
        public void WriteError(ErrorRecord errorRecord)
        {
            GetRuntime().WriteError(errorRecord);
        }

        public void WriteWarning(string text)
        {
            GetRuntime().WriteHost("WARNING: ", text, true);
        }

        /// <summary>
        /// Shown only when the command was given -Verbose.
        /// </summary>
        public void WriteVerbose(string text)
        {
            GetRuntime().WriteHost("VERBOSE: ", text, GetRuntime().Verbose);
        }

        /// <summary>
        /// Shown only when the command was given -Debug.
        /// </summary>
        public void WriteDebug(string text)
        {
            GetRuntime().WriteHost("DEBUG: ", text, GetRuntime().Debug);
        }

        /// <summary>
        /// The hosts here have no progress display, so the record is only checked, not shown.
        /// </summary>
        public void WriteProgress(ProgressRecord progressRecord)
        {
            if (progressRecord == null)
            {
                throw new ArgumentNullException("progressRecord");
            }

            GetRuntime().CheckWrite();
        }

        /// <summary>
        /// True when the action may be done; with -WhatIf it tells what would be done and returns
        /// false.
        /// </summary>
        public bool ShouldProcess(string target, string action)
        {
            return GetRuntime().ShouldProcess(target, action);
        }

        /// <summary>
        /// Ends the pipeline with the error.
        /// </summary>
        public void ThrowTerminatingError(ErrorRecord errorRecord)
        {
            if (errorRecord == null)
            {
                throw new ArgumentNullException("errorRecord");
            }

            errorRecord.SetCommand(GetRuntime().Name, GetType());
            throw new RuntimeException(errorRecord);
        }

        internal void DoBeginProcessing()
        {
            BeginProcessing();
        }

        internal void DoProcessRecord()
        {
            ProcessRecord();
        }

        internal void DoEndProcessing()
        {
            EndProcessing();
        }

        internal void DoStopProcessing()
        {
            StopProcessing();
        }

        private CommandProcessor GetRuntime()
        {
            if (Runtime == null)
            {
                throw new InvalidOperationException("The cmdlet can only write while it runs in a pipeline.");
            }

            return Runtime;
        }
    }

    /// <summary>
    /// A cmdlet that also sees the session: its parameter set and the session's paths.
    /// </summary>
    public abstract class PSCmdlet : Cmdlet
    {
        private SessionState _sessionState;

        /// <summary>
        /// The parameter set the bound parameters selected ("__AllParameterSets" when the cmdlet has
        /// no named sets).
        /// </summary>
        public string ParameterSetName { get; internal set; }

        public SessionState SessionState
        {
            get { return _sessionState ?? (_sessionState = new SessionState()); }
        }
    }

    /// <summary>
    /// The session a cmdlet runs in. Its file system location is the process's current directory.
    /// </summary>
    public sealed class SessionState
    {
        internal SessionState()
        {
            Path = new PathIntrinsics();
        }

        public PathIntrinsics Path { get; private set; }
    }

    /// <summary>
    /// Path operations of the session.
    /// </summary>
    public sealed class PathIntrinsics
    {
        internal PathIntrinsics()
        {
        }

        /// <summary>
        /// The full file system path of a path, relative ones taken from the current location; the
        /// file need not exist.
        /// </summary>
        public string GetUnresolvedProviderPathFromPSPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            return System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, path));
        }
    }
}
