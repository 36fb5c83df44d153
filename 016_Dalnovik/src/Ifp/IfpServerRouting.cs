using System;
using System.IO;
using System.Threading;
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik.Ifp
{
    /// <summary>
    /// Represents the routing class.
    /// </summary>
    public class IfpServerRouting : IfpBase
    {
        private readonly string directory;

        private readonly string schedule;
        private readonly string server;

        private EventWaitHandle waitStop;
        private Thread workerThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpServerRouting"/> class.
        /// </summary>
        /// <param name="directory">Name of the directory.</param>
        /// <param name="server">The server.</param>
        public IfpServerRouting(string directory, string server)
        {
            Tracer.LogEntrance(directory, server);

            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            this.directory = directory;
            this.server = server;

            Tracer.LogExit();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpServerRouting"/> class.
        /// </summary>
        /// <param name="directory">Name of the directory.</param>
        /// <param name="server">The server.</param>
        /// <param name="schedule">The schedule.</param>
        public IfpServerRouting(string directory, string server, string schedule)
            : this(directory, server)
        {
            // Runs after the two-argument constructor has already checked directory and server.
            Tracer.LogEntrance(directory, server, schedule);

            if (schedule == null)
            {
                throw new ArgumentNullException("schedule");
            }

            this.schedule = schedule;

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets the schedule.
        /// </summary>
        /// <value>
        /// The schedule.
        /// </value>
        public string Schedule
        {
            get { return schedule; }
        }

        /// <summary>
        /// Starts the IFP server routing.
        /// </summary>
        public void Start()
        {
            Tracer.LogEntrance();

            // Manual reset, so the signal stays set once Stop raises it.
            waitStop = new EventWaitHandle(false, EventResetMode.ManualReset);
            workerThread = new Thread(WorkerThread);
            workerThread.Start();

            Tracer.LogExit();
        }

        /// <summary>
        /// Stops the IFP server routing.
        /// </summary>
        public void Stop()
        {
            Tracer.LogEntrance();

            waitStop.Set();

            // Waits a fixed 30 seconds, apart from the server's configurable thread timeout.
            bool joined = workerThread.Join(30000);
            if (!joined)
            {
                // Stop requires an earlier Start, because waitStop and workerThread are only
                // created there.
                workerThread.Abort();
            }

            waitStop.Close();

            Tracer.LogExit();
        }

        /// <summary>
        /// Called when a file is received.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void FileReceived(string fileName)
        {
            Tracer.LogEntrance(fileName);

            try
            {
                // The file is deleted only after a successful send; on failure it stays in Out.
                SendPackage(server, fileName);

                if (Tracer.Enabled)
                {
                    Tracer.Log("Delete file {0} from Out directory", fileName);
                }

                File.Delete(fileName);
            }
            catch (Exception e)
            {
                Logger.LogExceptionToEventLog(e);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Works the thread.
        /// </summary>
        private void WorkerThread()
        {
            Tracer.LogEntrance();

            try
            {
                // The watcher lives only inside this thread and stops once waitStop is signalled.
                var dirWatcher = new DirectoryWatcher(directory, "*.IFP", FileReceived);

                dirWatcher.Start();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Wait for service to stop...");
                }

                waitStop.WaitOne();
                dirWatcher.Stop();
            }
            catch (ThreadAbortException e)
            {
                Logger.LogExceptionToEventLog(e);
            }
            catch (Exception e)
            {
                Logger.LogExceptionToEventLog(e);
            }

            Tracer.LogExit();
        }
    }
}
