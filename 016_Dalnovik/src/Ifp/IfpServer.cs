using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Dalnovik.Collections;
using Dalnovik.Diagnostics;
using Dalnovik.IO;
using Dalnovik.Net;
using Dalnovik.Security;

namespace Dalnovik.Ifp
{
    /// <summary>
    /// Represents the feedback server that receives and prosesses IFP packages sent by IFP clients.
    /// </summary>
    public class IfpServer : IfpBase
    {
        /// <summary>
        /// An SDDL string applied to the In folder; it is passed through exactly as written.
        /// </summary>
        private const string InDirectoryPerm = "D:AR(A;OICI;FA;;;BA)(A;OICI;0x1301bf;;;AU)";
        private const string RegistryPath = @"Software\DalnoVik\Ifp2";

        private const string ThreadExitCommand = "TIME_TO_EXIT";

        /// <summary>
        /// Delegate used to forward the feedback extension data to the extension responsible for the IFP package.
        /// </summary>
        public delegate void ProcessExtensionFeedbackDataDelegate(string extensionFeedBackData);

        /// <summary>
        /// The _error directory
        /// </summary>
        private readonly string _errorDirectory;

        /// <summary>
        /// The _in directory
        /// </summary>
        private readonly string _inDirectory;

        /// <summary>
        /// The _out directory
        /// </summary>
        private readonly string _outDirectory;

        /// <summary>
        /// The _process extension feedback data delegates
        /// </summary>
        private readonly ProcessExtensionFeedbackDataDelegate _processExtensionFeedbackDataDelegates;

        /// <summary>
        /// The dir watcher
        /// </summary>
        private DirectoryWatcher _dirWatcher;

        /// <summary>
        /// The _ifp flags
        /// </summary>
        private IfpFlags _ifpFlags;

        /// <summary>
        /// The _ifp routing
        /// </summary>
        private IfpServerRouting _ifpRouting;

        /// <summary>
        /// The _parent server
        /// </summary>
        private string _parentServer;

        /// <summary>
        /// The _queue
        /// </summary>
        private BlockingQueue<string> _queue;

        /// <summary>
        /// The _schedule
        /// </summary>
        private string _schedule;

        /// <summary>
        /// The _number of milliseconds to wait for thread
        /// </summary>
        private int _numberOfMillisecondsToWaitForThread = 10000;

        /// <summary>
        /// The _number of worker threads
        /// </summary>
        private int _numberOfWorkerThreads = 1;

        /// <summary>
        /// The _worker threads
        /// </summary>
        private Thread[] _workerThreads;

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpServer" /> class.
        /// </summary>
        /// <param name="gpExtensionGuid">The Group Policy Extension GUID.</param>
        /// <param name="processExtensionFeedbackDataDelegate">The delegate used to forward the feedback extension data to the extension.</param>
        public IfpServer(Guid gpExtensionGuid, ProcessExtensionFeedbackDataDelegate processExtensionFeedbackDataDelegate)
        {
            Tracer.LogEntrance(gpExtensionGuid.ToString("B"));

            if (processExtensionFeedbackDataDelegate != null)
            {
                _processExtensionFeedbackDataDelegates += processExtensionFeedbackDataDelegate;
            }

            // Read from HKLM; a missing key or value, or a non-string value, yields null and the
            // constructor throws.
            string dataDir = GetRegistryValue(RegistryPath, "DataDirectory");

            if (dataDir == null)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Registry value {0} not found in key {1}", RegistryPath, "DataDirectory"));
            }

            // Only the In root is secured and shared, because clients write to it. Out and Error
            // stay local.
            CreateIfpDirectory(dataDir + @"\In", InDirectoryPerm, IfpShare);
            // Each extension gets its own subfolder named by the braced GUID, matching what the
            // client puts in the package.
            _inDirectory = dataDir + @"\In\" + gpExtensionGuid.ToString("B");
            Directory.CreateDirectory(_inDirectory);

            _outDirectory = dataDir + @"\Out\" + gpExtensionGuid.ToString("B");
            Directory.CreateDirectory(_outDirectory);

            _errorDirectory = dataDir + @"\Error\" + gpExtensionGuid.ToString("B");
            Directory.CreateDirectory(_errorDirectory);

            Tracer.LogExit();
        }

        /// <summary>
        /// Starts the Ifp Server.
        /// </summary>
        public void Start()
        {
            Tracer.LogEntrance();

            int numberOfWorkerThreads = _numberOfWorkerThreads;
            // One slot more than the worker count, so enqueuing blocks the watcher once every
            // worker is busy and one file is waiting.
            int queueSize = numberOfWorkerThreads + 1;

            _queue = new BlockingQueue<string>(queueSize);
            _workerThreads = new Thread[numberOfWorkerThreads];
            for (int i = 0; i < numberOfWorkerThreads; i++)
            {
                _workerThreads[i] = new Thread(WorkerThread);
                _workerThreads[i].Name = "Worker Thread " + i;
                _workerThreads[i].Start();
            }

            // Only files ending in .IFP are queued; any other file in the folder is ignored.
            _dirWatcher = new DirectoryWatcher(_inDirectory, "*.IFP", FileReceived);
            _dirWatcher.Start();

            // Routing starts only if ParentServer was set before Start; setting it later has no
            // effect until the next Start.
            if (_parentServer != null)
            {
                // With no schedule the routing object uses its two-argument constructor, which
                // leaves its schedule null.
                _ifpRouting = _schedule == null ? new IfpServerRouting(_outDirectory, _parentServer) : new IfpServerRouting(_outDirectory, _parentServer, _schedule);
                _ifpRouting.Start();
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Stops the Ifp Server.
        /// </summary>
        public void Stop()
        {
            Tracer.LogEntrance();

            // The watcher is stopped first, so no new file names reach the queue while the exit
            // commands are going in.
            _dirWatcher.Stop();
            if (_workerThreads != null)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Sending {0} command to all worker threads", ThreadExitCommand);
                }

                // One exit command per worker; each worker takes exactly one and leaves its loop.
                for (int i = 0; i < _workerThreads.Length; i++)
                {
                    _queue.Enqueue(ThreadExitCommand);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Waiting for all worker threads to stop working...");
                }

                foreach (var worker in _workerThreads)
                {
                    // Each worker gets its own timeout, so the worst-case wait is the worker count
                    // times this value.
                    bool joined = worker.Join(_numberOfMillisecondsToWaitForThread);

                    if (!joined)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Worker thread did not stop successfully, kill it!");
                        }

                        worker.Abort();
                    }
                }
            }
            else if (Tracer.Enabled)
            {
                Tracer.Log("No working threads has been started!");
            }

            if (_ifpRouting != null)
            {
                _ifpRouting.Stop();
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Called when a file is receivved.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void FileReceived(string fileName)
        {
            Tracer.LogEntrance(fileName);

            try
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Put the filename on the queue...");
                }

                // Blocks while the queue is full, which holds the watcher back until a worker
                // frees a slot.
                _queue.Enqueue(fileName);
            }
            catch (Exception e)
            {
                Logger.LogExceptionToEventLog(e);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets or sets the parent server.
        /// </summary>
        /// <value>The parent server.</value>
        public string ParentServer
        {
            get { return _parentServer; }
            set { _parentServer = value; }
        }

        /// <summary>
        /// Gets or sets the schedule.
        /// </summary>
        /// <value>The schedule.</value>
        public string Schedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }

        /// <summary>
        /// Gets or sets the flags.
        /// </summary>
        /// <value>The flags.</value>
        public IfpFlags Flags
        {
            get { return _ifpFlags; }
            set { _ifpFlags = value; }
        }

        /// <summary>
        /// Gets or sets the number of worker threads.
        /// </summary>
        /// <value>The number of worker threads.</value>
        public int NumberOfWorkerThreads
        {
            get { return _numberOfWorkerThreads; }
            set { _numberOfWorkerThreads = value; }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds to wait for a worker thread to stop.
        /// </summary>
        /// <value>The number of milliseconds to wait for a worker thread to stop.</value>
        public int NumberOfMillisecondsToWaitForThread
        {
            get { return _numberOfMillisecondsToWaitForThread; }
            set { _numberOfMillisecondsToWaitForThread = value; }
        }

        /// <summary>
        /// Works the thread.
        /// </summary>
        private void WorkerThread()
        {
            Tracer.LogEntrance(Thread.CurrentThread.ManagedThreadId);

            for (; ; )
            {
                try
                {
                    // dequeue next filename - will block if empty
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Listening on queue...");
                    }

                    // Blocks while the queue is empty.
                    string filename = _queue.Dequeue();

                    // File names and the exit command share the queue, so a file with that exact
                    // name would also end the worker.
                    if (filename == ThreadExitCommand)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Time to stop working, exit command received ({0})", ThreadExitCommand);
                        }

                        break;
                    }

                    ProcessFile(filename);
                }
                catch (ThreadAbortException e)
                {
                    Tracer.LogExit(e);
                    throw;
                }
                catch (Exception e)
                {
                    Logger.LogExceptionToEventLog(e);
                }
            }

            Tracer.LogExit(Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Gets the registry value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns>The value or null if the value was not found.</returns>
        private static string GetRegistryValue(string key, string value)
        {
            Tracer.LogEntrance(key, value);
            string result = null;

            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (rk != null)
                    {
                        // The cast throws if the value is not a string; the catch below turns that
                        // into null.
                        result = (string)rk.GetValue(value);
                    }
                }
            }
            catch
            {
                // ignored
            }

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Creates directory for incomming feedback.
        /// </summary>
        /// <param name="directoryName">Name of the directory.</param>
        /// <param name="sddl">The directory permissions.</param>
        /// <param name="shareName">Name of the share.</param>
        /// <exception cref="System.Exception">Failed to share {0} as {1} ({2})</exception>
        private static void CreateIfpDirectory(string directoryName, string sddl, string shareName)
        {
            Tracer.LogEntrance(directoryName, sddl, shareName);

            Directory.CreateDirectory(directoryName);

            if (sddl.Length > 0)
            {
                Security.Authorization.SetSecurityWithSDDL(directoryName, sddl);
            }

            if (shareName.Length > 0)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format(CultureInfo.InvariantCulture, "Share directory {0} as {1}", directoryName, shareName));
                }

                // The share is made on the local host. An existing share with the same name counts
                // as success, so a restart does not fail.
                NetError status = Share.CreateShare(Dns.GetHostName(), directoryName, shareName, "", false);
                if (status != NetError.Success && status != NetError.DuplicateShare)
                {
                    throw new Exception(String.Format(CultureInfo.InvariantCulture, "Failed to share {0} as {1} ({2})", directoryName, shareName, status));
                }
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Processes the file.
        /// </summary>
        /// <param name="file">The file.</param>
        private void ProcessFile(string file)
        {
            Tracer.LogEntrance(file);

            try
            {
                // Check if the file is readonly and remove the read-only attribute
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Remove read-only attribute");
                    }

                    // The read-only flag is cleared so the File.Delete or File.Move later on does
                    // not fail.
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(file, attributes);
                }

                var xmlDoc = new XmlDocument();
                // With no resolver, a package cannot pull in external DTDs or entities while it is
                // loaded.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(file);

                if (_parentServer != null)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Copy packet to directory {0}", _outDirectory);
                    }

                    // The relay copy is made before verification, so even a package that then
                    // fails goes to the parent. An existing copy is overwritten.
                    File.Copy(file, _outDirectory + @"\" + Path.GetFileName(file), true);
                }

                // A routing-only server just forwards and deletes; it never verifies or decodes.
                if ((_ifpFlags & IfpFlags.RoutingOnlyServer) != IfpFlags.RoutingOnlyServer)
                {
                    // Throws on a bad signature, which sends the file to the Error folder through
                    // the general catch.
                    VerifyXmlSignature(xmlDoc);

                    IfpPackage ifpPackage = IfpPackage.Deserialize(xmlDoc);

                    byte[] extensionFeedbackData = ifpPackage.IsCompressed ? Decompress(Convert.FromBase64String(ifpPackage.Data)) : Convert.FromBase64String(ifpPackage.Data);

                    // A package with no encoding name is read as UTF-16 (Encoding.Unicode).
                    Encoding encoding = ifpPackage.Encoding == null ? Encoding.Unicode : Encoding.GetEncoding(ifpPackage.Encoding);

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Decoding data using {0}", encoding.WebName);
                    }

                    string newFeedBackData = encoding.GetString(extensionFeedbackData);

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Forward data to extension");
                    }

                    // The delegate is null when none was given to the constructor, so such a
                    // package fails here and is moved to Error.
                    _processExtensionFeedbackDataDelegates(newFeedBackData);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Delete file {0} from In directory", file);
                }

                // The file is removed only after every step succeeded. On an IOException it stays
                // in In and is not retried until it is seen again.
                File.Delete(file);
            }
            catch (IOException e)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log(e.Message);
                }

                // IO exceptions might be ignored, since the file might be copied during the process
                Logger.LogToEventLog(e.Message, EventLogEntryType.Warning);
            }
            catch (Exception e)
            {
                Logger.LogExceptionToEventLog(e);

                if (Tracer.Enabled)
                {
                    Tracer.Log("Move file {0} to Error directory", file);
                }

                // Clears any earlier file with the same name so the move cannot fail on an
                // existing target.
                File.Delete(_errorDirectory + @"\" + Path.GetFileName(file));
                File.Move(file, _errorDirectory + @"\" + Path.GetFileName(file));
            }

            Tracer.LogExit();
        }
    }
}
