// Stands in for the runspace and pipeline API of Windows PowerShell's System.Management.Automation.Runspaces, as
// 008's PowerShellHostExecutor calls it: a runspace with snap-ins, a pipeline made from script text, its input
// writer, its output and error readers, and its state events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Makes runspaces.
    /// </summary>
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    /// <summary>
    /// A session: the commands of the built-in cmdlets and of the snap-ins added to it.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        internal Runspace()
        {
            RunspaceConfiguration = new RunspaceConfiguration();
            HostOutput = TextWriter.Null;
        }

        public RunspaceConfiguration RunspaceConfiguration { get; private set; }

        /// <summary>
        /// Where warnings, -Verbose and -Debug messages and -WhatIf reports go; a runspace without a
        /// host drops them. PowerShell.exe sets its console here.
        /// </summary>
        internal TextWriter HostOutput { get; set; }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("The runspace is already open.");
            }

            IsOpen = true;
        }

        public Pipeline CreatePipeline(string command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            return new Pipeline(this, command);
        }

        public void Dispose()
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// The commands a runspace knows, by name ignoring case, and the snap-ins they came from.
    /// </summary>
    public sealed class RunspaceConfiguration
    {
        private readonly Dictionary<string, Type> _commands = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _snapIns = new List<string>();

        internal RunspaceConfiguration()
        {
            foreach (Type type in BuiltInCommands.Types)
            {
                AddCommand(type);
            }
        }

        /// <summary>
        /// Adds the cmdlets of a snap-in registered by its installer. Throws PSSnapInException when
        /// it is not registered, cannot be loaded or is already added; warning is always null.
        /// </summary>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            lock (_commands)
            {
                if (_snapIns.Exists(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new PSSnapInException("Cannot add the snap-in \"" + name + "\" because it is already added.", null);
                }

                foreach (Type type in SnapInLoader.LoadCmdletTypes(name))
                {
                    AddCommand(type);
                }

                _snapIns.Add(name);
            }
        }

        /// <summary>
        /// The cmdlet type of a command name, or null.
        /// </summary>
        internal Type FindCommand(string name)
        {
            lock (_commands)
            {
                Type type;
                return _commands.TryGetValue(name, out type) ? type : null;
            }
        }

        /// <summary>
        /// A name already taken keeps its first command.
        /// </summary>
        private void AddCommand(Type type)
        {
            string name = CommandMetadata.Get(type).Name;
            if (!_commands.ContainsKey(name))
            {
                _commands.Add(name, type);
            }
        }
    }

    /// <summary>
    /// The states of a pipeline; Stopped, Completed and Failed end it.
    /// </summary>
    public enum PipelineState
    {
        NotStarted,
        Running,
        Stopping,
        Stopped,
        Completed,
        Failed
    }

    /// <summary>
    /// A pipeline's state, and for Failed the terminating error that ended it.
    /// </summary>
    public sealed class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PipelineState State { get; private set; }

        public Exception Reason { get; private set; }
    }

    /// <summary>
    /// The new state of a pipeline.
    /// </summary>
    public sealed class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo pipelineStateInfo)
        {
            PipelineStateInfo = pipelineStateInfo;
        }

        public PipelineStateInfo PipelineStateInfo { get; private set; }
    }

    /// <summary>
    /// Script text to run once in a runspace. Its Input feeds $input; what it writes comes out of
    /// Output and Error; StateChanged tells each change of PipelineStateInfo, on the thread that made
    /// it.
    /// </summary>
    public sealed class Pipeline : IDisposable
    {
        private readonly string _command;
        private readonly ManualResetEvent _finished = new ManualResetEvent(false);
        private readonly object _stateLock = new object();
        private PipelineContext _context;
        private bool _stopRequested;

        internal Pipeline(Runspace runspace, string command)
        {
            Runspace = runspace;
            _command = command;
            Input = new PipelineWriter();
            Output = new PipelineReader<PSObject>();
            Error = new PipelineReader<object>();
            PipelineStateInfo = new PipelineStateInfo(PipelineState.NotStarted, null);
        }

        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public Runspace Runspace { get; private set; }

        public PipelineWriter Input { get; private set; }

        public PipelineReader<PSObject> Output { get; private set; }

        /// <summary>
        /// The ErrorRecords of non-terminating errors.
        /// </summary>
        public PipelineReader<object> Error { get; private set; }

        public PipelineStateInfo PipelineStateInfo { get; private set; }

        /// <summary>
        /// Runs on a thread of its own; output goes to Output as it is written.
        /// </summary>
        public void InvokeAsync()
        {
            Start();
            var thread = new Thread(() => Run(o => Output.Write(o)));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Asks the running commands to stop and waits until the pipeline has ended.
        /// </summary>
        public void Stop()
        {
            StopAsync();
            _finished.WaitOne();
        }

        /// <summary>
        /// Asks the running commands to stop; a pipeline that has not started ends as Stopped.
        /// </summary>
        public void StopAsync()
        {
            PipelineState state;
            lock (_stateLock)
            {
                state = PipelineStateInfo.State;
                if (state != PipelineState.NotStarted && state != PipelineState.Running)
                {
                    return;
                }

                _stopRequested = true;
            }

            if (state == PipelineState.NotStarted)
            {
                SetState(PipelineState.Stopped, null);
                _finished.Set();
                return;
            }

            SetState(PipelineState.Stopping, null);
            _context.RequestStop();
        }

        /// <summary>
        /// A pipeline that still runs is asked to stop.
        /// </summary>
        public void Dispose()
        {
            StopAsync();
        }

        /// <summary>
        /// Runs on the calling thread and returns the output; a terminating error is thrown.
        /// </summary>
        internal Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            Start();
            Run(o => output.Add(o));
            if (PipelineStateInfo.State == PipelineState.Failed)
            {
                throw PipelineStateInfo.Reason;
            }

            return output;
        }

        private void Start()
        {
            lock (_stateLock)
            {
                if (PipelineStateInfo.State != PipelineState.NotStarted)
                {
                    throw new InvalidOperationException("A pipeline can be invoked only once.");
                }

                if (!Runspace.IsOpen)
                {
                    throw new InvalidOperationException("The runspace is not open.");
                }

                _context = new PipelineContext(Runspace, Input);
            }

            SetState(PipelineState.Running, null);
        }

        private void Run(Action<PSObject> output)
        {
            PipelineState end = PipelineState.Completed;
            Exception reason = null;
            try
            {
                var streams = new Streams(o => output(o == null ? null : PSObject.AsPSObject(o)), r => Error.Write(r), Runspace.HostOutput.WriteLine);
                ScriptExecutor.Run(_context, Parser.Parse(_command), streams);
            }
            catch (RuntimeException e)
            {
                if (e is PipelineStoppedException && _context.Failure == null)
                {
                    end = PipelineState.Stopped;
                }
                else
                {
                    end = PipelineState.Failed;
                    reason = _context.Failure ?? e;
                }
            }
            catch (Exception e)
            {
                end = PipelineState.Failed;
                reason = e;
            }

            lock (_stateLock)
            {
                if (end == PipelineState.Completed && _stopRequested)
                {
                    end = PipelineState.Stopped;
                }
            }

            Output.Close();
            Error.Close();
            SetState(end, reason);
            _finished.Set();
        }

        private void SetState(PipelineState state, Exception reason)
        {
            var info = new PipelineStateInfo(state, reason);
            lock (_stateLock)
            {
                // An ended pipeline keeps its end state.
                PipelineState current = PipelineStateInfo.State;
                if (current == PipelineState.Stopped || current == PipelineState.Completed || current == PipelineState.Failed)
                {
                    return;
                }

                PipelineStateInfo = info;
            }

            EventHandler<PipelineStateEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new PipelineStateEventArgs(info));
            }
        }
    }

    /// <summary>
    /// Objects a pipeline wrote, read as they come.
    /// </summary>
    public sealed class PipelineReader<T>
    {
        private readonly Queue<T> _items = new Queue<T>();

        internal PipelineReader()
        {
        }

        /// <summary>
        /// Raised on the pipeline's thread after each object is written, and once when the pipeline
        /// has ended.
        /// </summary>
        public event EventHandler DataReady;

        /// <summary>
        /// Takes every object written so far, without waiting for more.
        /// </summary>
        public Collection<T> NonBlockingRead()
        {
            var result = new Collection<T>();
            lock (_items)
            {
                while (_items.Count > 0)
                {
                    result.Add(_items.Dequeue());
                }
            }

            return result;
        }

        internal void Write(T item)
        {
            lock (_items)
            {
                _items.Enqueue(item);
            }

            OnDataReady();
        }

        internal void Close()
        {
            OnDataReady();
        }

        private void OnDataReady()
        {
            EventHandler handler = DataReady;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The input of a pipeline, read by $input until it is closed.
    /// </summary>
    public sealed class PipelineWriter
    {
        private readonly Queue<object> _items = new Queue<object>();
        private bool _closed;

        internal PipelineWriter()
        {
        }

        /// <summary>
        /// With enumerateCollection, each element of a collection is written on its own. Returns the
        /// number of objects written.
        /// </summary>
        public int Write(object obj, bool enumerateCollection)
        {
            var items = new List<object>();
            var collection = obj as IEnumerable;
            if (enumerateCollection && collection != null && !(obj is string))
            {
                foreach (object item in collection)
                {
                    items.Add(item);
                }
            }
            else
            {
                items.Add(obj);
            }

            lock (_items)
            {
                if (_closed)
                {
                    throw new InvalidOperationException("The pipeline input is closed.");
                }

                items.ForEach(_items.Enqueue);
                Monitor.PulseAll(_items);
            }

            return items.Count;
        }

        /// <summary>
        /// Ends the input: $input stops once it has read what was written.
        /// </summary>
        public void Close()
        {
            lock (_items)
            {
                _closed = true;
                Monitor.PulseAll(_items);
            }
        }

        /// <summary>
        /// The objects as they are written, waiting for more until the input is closed or the
        /// pipeline stops.
        /// </summary>
        internal IEnumerable<object> Read(PipelineContext context)
        {
            while (true)
            {
                object item;
                lock (_items)
                {
                    while (_items.Count == 0 && !_closed && !context.Stopping)
                    {
                        Monitor.Wait(_items);
                    }

                    if (_items.Count == 0 || context.Stopping)
                    {
                        yield break;
                    }

                    item = _items.Dequeue();
                }

                yield return item;
            }
        }

        /// <summary>
        /// Wakes a reader that waits, so it sees the pipeline stopping.
        /// </summary>
        internal void Wake()
        {
            lock (_items)
            {
                Monitor.PulseAll(_items);
            }
        }
    }
}
