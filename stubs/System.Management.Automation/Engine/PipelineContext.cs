// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): the state one pipeline
// run shares between its commands, and the streams its statements write to.
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation
{
    /// <summary>
    /// Where a statement's output objects, error records and host messages go.
    /// </summary>
    internal sealed class Streams
    {
        public Streams(Action<object> output, Action<ErrorRecord> error, Action<string> host)
        {
            Output = output;
            Error = error;
            Host = host;
        }

        public Action<object> Output { get; private set; }

        public Action<ErrorRecord> Error { get; private set; }

        public Action<string> Host { get; private set; }
    }

    /// <summary>
    /// One run of a pipeline: its runspace, its input, the thread it runs on, the commands running
    /// now, and whether it is stopping or has failed.
    /// </summary>
    internal sealed class PipelineContext
    {
        private readonly List<CommandProcessor> _running = new List<CommandProcessor>();
        private readonly PipelineWriter _input;
        private volatile bool _stopping;

        public PipelineContext(Runspace runspace, PipelineWriter input)
        {
            Runspace = runspace;
            _input = input;
            EngineIntrinsics = new EngineIntrinsics();
        }

        public Runspace Runspace { get; private set; }

        public EngineIntrinsics EngineIntrinsics { get; private set; }

        /// <summary>
        /// The thread that runs the commands; cmdlets may write only from it.
        /// </summary>
        public Thread Thread { get; set; }

        public bool Stopping
        {
            get { return _stopping; }
        }

        /// <summary>
        /// The first terminating error, kept even when a command upstream catches it.
        /// </summary>
        public RuntimeException Failure { get; private set; }

        /// <summary>
        /// The objects written to the pipeline's Input, for $input.
        /// </summary>
        public IEnumerable<object> Input
        {
            get { return _input.Read(this); }
        }

        public void AddRunning(CommandProcessor processor)
        {
            lock (_running)
            {
                _running.Add(processor);
            }
        }

        public void RemoveRunning(CommandProcessor processor)
        {
            lock (_running)
            {
                _running.Remove(processor);
            }
        }

        /// <summary>
        /// Marks the pipeline stopping and calls StopProcessing of each running command.
        /// </summary>
        public void RequestStop()
        {
            _stopping = true;
            _input.Wake();
            CommandProcessor[] running;
            lock (_running)
            {
                running = _running.ToArray();
            }

            foreach (CommandProcessor processor in running)
            {
                processor.Stop();
            }
        }

        /// <summary>
        /// Records a terminating error; from then on the pipeline is stopping.
        /// </summary>
        public void Fail(RuntimeException error)
        {
            if (Failure == null && !(error is PipelineStoppedException))
            {
                Failure = error;
            }

            _stopping = true;
            _input.Wake();
        }

        public void ThrowIfStopping()
        {
            if (_stopping)
            {
                throw new PipelineStoppedException();
            }
        }
    }
}
