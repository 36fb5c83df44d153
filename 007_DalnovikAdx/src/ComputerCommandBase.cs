using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Runs a per-computer action on thread-pool threads, at most BatchSize at once, and only
    /// writes to PowerShell from the pipeline thread. Worker threads put their output on a queue
    /// that the main thread empties.
    /// </summary>
    public abstract class ComputerCommandBase : PSCmdlet, IThreadedCmdletOutput
    {
        //// Make sure queue is thread save by using synchronized!!
        //// http://msdn.microsoft.com/en-us/library/system.collections.queue.synchronized.aspx
        private readonly Queue _asyncInvocations;

        private int _ioThreads;
        /// <summary>
        /// Number of queued work items that have not finished yet. It is only changed through
        /// Interlocked, because every pool thread decrements it.
        /// </summary>
        private int _runningThreads;
        private int _workerThreads;
        private const int DefaultBatchSize = 50;

        protected ComputerCommandBase(string logFileName)
        {
            // The queue is filled from pool threads and emptied by the pipeline thread, so it must
            // be the synchronized wrapper. A plain Queue would corrupt under concurrent Enqueue
            // and Dequeue.
            _asyncInvocations = Queue.Synchronized(new Queue());
            CommandHelper.InitializeTracing(logFileName);
        }

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 0)]
        [StringToADComputer]
        [Alias("Name")]
        [AdxUI(Visible = false)]
        public ADComputer[] ADComputer { get; set; }

        protected virtual int BatchSize { get { return DefaultBatchSize; } }

        public bool IsAllowedToRun { get { string reason; return CheckIsAllowedToRun(out reason); } }

        /// <summary>
        /// True inside the UI host, and also under the Visual Studio hosting process.
        /// </summary>
        public static bool IsRunningInAdx { get { return AppDomain.CurrentDomain.FriendlyName == "Dalnovik.Adx.UI.exe" || AppDomain.CurrentDomain.FriendlyName.EndsWith("vshost.exe", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Check if this command is allowed to run by looking to the license file.
        /// We have to use a virtual member here since we want to check the license at
        /// run time and not when loading the assembly. If we would put the check in
        /// the constructor we might end up with cases where the program reports a
        /// missing license when the real issue is that there was another exception
        /// during the loading of the assembly.
        /// </summary>
        /// <param name="reason">If licence invalid then the reason is returned here, otherwise its null</param>
        /// <returns>True if OK, false if not</returns>
        public abstract bool CheckIsAllowedToRun(out string reason);
        public abstract bool IsAllowedToRunOutsideAdx { get; }

        protected override void BeginProcessing()
        {
            Tracer.LogEntrance();

            string reason;
            // The licence is checked here, not in the constructor, so that a failure while loading
            // the assembly is not reported as a missing licence.
            if (!CheckIsAllowedToRun(out reason))
            {
                var error = new ErrorRecord(new InvalidLicenseException(reason), "License", ErrorCategory.PermissionDenied, null);
                ThrowTerminatingError(error);
            }

            base.BeginProcessing();

            // The current minimums are saved so that EndProcessing can restore them. Only the
            // worker minimum is raised; the IO minimum is passed back unchanged.
            ThreadPool.GetMinThreads(out _workerThreads, out _ioThreads);
            // Raising the worker minimum to BatchSize lets a full batch start at once instead of
            // waiting on the pool's slow thread injection. With the default of 50, up to 50
            // computers run together.
            ThreadPool.SetMinThreads(BatchSize, _ioThreads);

            Tracer.LogExit();
        }

        /// <summary>
        /// BeginProcessing, ProcessRecord and EndProcessing are called by PowerShell within this seald class.
        /// This is done to make sure that all threads are run, and that we will not return to powershell before
        /// all threads have run.
        /// http://technet.microsoft.com/en-us/library/dd315350.aspx
        /// </summary>
        protected sealed override void ProcessRecord()
        {
            Tracer.LogEntrance();

            // This query is lazy. Stopping and ShouldProcess are therefore evaluated per computer
            // as the loop advances, so a Ctrl+C stops the queuing of further computers.
            var computers =
                ADComputer.TakeWhile(computer => !Stopping)
                          .Where(computer => ShouldProcess(computer.Name, GetProcessAction(computer)))
                          .Select(computer => GetCommandExecutor(computer, this));

            foreach (var commandExecutor in computers)
            {
                // If we have a full batch of threads, wait for the completion of one before continuing.
                while (Interlocked.CompareExchange(ref _runningThreads, BatchSize, BatchSize) >= BatchSize)
                {
                    ProcesAsynchronousInvocations();
                    Thread.Sleep(500);
                }

                // Run the action for this computer
                ThreadPool.QueueUserWorkItem(ProcessComputerThreadStart, commandExecutor);
                // The counter is raised after the item is queued. A fast worker can decrement it
                // first and briefly drive it to -1, which is why the wait loop tests >= rather
                // than ==.
                Interlocked.Increment(ref _runningThreads);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// BeginProcessing, ProcessRecord and EndProcessing are called by PowerShell within this seald class.
        /// This is done to make sure that all threads are run, and that we will not return to powershell before
        /// all threads have run.
        /// http://technet.microsoft.com/en-us/library/dd315350.aspx
        /// </summary>
        protected sealed override void EndProcessing()
        {
            Tracer.LogEntrance();

            // Output must keep being drained until every worker has finished. PowerShell must not
            // get control back while threads can still queue writes.
            do
            {
                ProcesAsynchronousInvocations();
                Thread.Sleep(0);
            } while (Interlocked.CompareExchange(ref _runningThreads, 0, 0) != 0);

            // One last drain picks up output queued between the final check and the decrement of
            // the last thread.
            ProcesAsynchronousInvocations();
            ThreadPool.SetMinThreads(_workerThreads, _ioThreads);

            Tracer.LogExit();
        }

        private void ProcesAsynchronousInvocations()
        {
            while (_asyncInvocations.Count > 0)
            {
                // When the pipeline is stopping, pending output is discarded instead of written,
                // because the cmdlet may no longer write.
                if (Stopping)
                {
                    _asyncInvocations.Clear();
                    return;
                }

                var invocation = (CmdletResultOperation)_asyncInvocations.Dequeue();
                invocation.Invoke();
            }
        }

        protected abstract string GetProcessAction(ADComputer computer);
        protected abstract CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput);

        /// <summary>
        /// The finally block always decrements the counter, even if the executor throws. Without
        /// it, EndProcessing would wait forever.
        /// </summary>
        private void ProcessComputerThreadStart(object commandExecutor)
        {
            try
            {
                var executor = (CommandExecutor)commandExecutor;

                if (!Stopping)
                    executor.InvokeExecutor();
            }
            finally
            {
                Interlocked.Decrement(ref _runningThreads);
            }
        }

        /// <summary>
        /// A captured call to one of the cmdlet's Write methods, invoked later on the pipeline
        /// thread. The argument array must match the delegate's signature, because DynamicInvoke
        /// binds by position.
        /// </summary>
        private sealed class CmdletResultOperation
        {
            private readonly object[] _args;
            private readonly Delegate _method;

            public CmdletResultOperation(Delegate method, object sendToPipeline, bool expandCollections)
            {
                _method = method;
                _args = new[] { sendToPipeline, expandCollections };
            }

            public CmdletResultOperation(Delegate method, string text)
            {
                _method = method;
                _args = new object[] { text };
            }

            public CmdletResultOperation(Delegate method, ErrorRecord errorRecord)
            {
                _method = method;
                _args = new object[] { errorRecord };
            }

            public CmdletResultOperation(Delegate method, ProgressRecord progressRecord)
            {
                _method = method;
                _args = new object[] { progressRecord };
            }

            public void Invoke()
            {
                _method.DynamicInvoke(_args);
            }
        }

        delegate void WriteObjectHandler(object sendToPipeline, bool expandCollections);
        delegate void WriteErrorHandler(ErrorRecord errorRecord);
        delegate void WriteProgressHandler(ProgressRecord progressRecord);
        delegate void WriteTextHandler(string text);

        protected static void AddComputerProperty(ADComputer computer, string name, object value)
        {
            computer.Properties.Add(new PSNoteProperty(name, value));
        }

        #region IThreadedCmdletOutput Members

        void IThreadedCmdletOutput.WriteObject(object sendToPipeline)
        {
            ((IThreadedCmdletOutput) this).WriteObject(sendToPipeline, false);
        }

        /// <summary>
        /// Instead of sending text/logs/etc to the cmdlet out/log, we will queue it to be aceesed by the
        /// main thread.
        /// </summary>
        void IThreadedCmdletOutput.WriteObject(object sendToPipeline, bool expandCollections)
        {
            var invocation = new CmdletResultOperation(new WriteObjectHandler(WriteObject),
                sendToPipeline, expandCollections);
            _asyncInvocations.Enqueue(invocation);
        }

        /// <summary>
        /// Instead of sending text/logs/etc to the cmdlet out/log, we will queue it to be aceesed by the
        /// main thread.
        /// </summary>
        void IThreadedCmdletOutput.WriteError(ErrorRecord errorRecord)
        {
            var invocation = new CmdletResultOperation(new WriteErrorHandler(WriteError), errorRecord);
            _asyncInvocations.Enqueue(invocation);
        }

        void IThreadedCmdletOutput.WriteProgress(ProgressRecord progressRecord)
        {
            var invocation = new CmdletResultOperation(new WriteProgressHandler(WriteProgress), progressRecord);
            _asyncInvocations.Enqueue(invocation);
        }

        void IThreadedCmdletOutput.WriteWarning(string warning)
        {
            var invocation = new CmdletResultOperation(new WriteTextHandler(WriteWarning), warning);
            _asyncInvocations.Enqueue(invocation);
        }

        void IThreadedCmdletOutput.WriteVerbose(string text)
        {
            var invocation = new CmdletResultOperation(new WriteTextHandler(WriteVerbose), text);
            _asyncInvocations.Enqueue(invocation);
        }

        void IThreadedCmdletOutput.WriteDebug(string debugText)
        {
            var invocation = new CmdletResultOperation(new WriteTextHandler(WriteDebug), debugText);
            _asyncInvocations.Enqueue(invocation);
        }

        bool IThreadedCmdletOutput.Stopping { get { return Stopping; } }

        #endregion
    }
}
