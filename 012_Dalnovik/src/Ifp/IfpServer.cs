using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Xml;
using System.Security.AccessControl;
using System.ComponentModel;
using System.Security.Principal;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

using Dalnovik.Net;
using Dalnovik.IO;
using Dalnovik.Security;
using Dalnovik.Diagnostics;
using Dalnovik.Collections;

namespace Dalnovik.Ifp
{
  /// <summary>
  /// IFP server.
  /// <para>This class emulates a Microsoft IFP server.  It starts threads that listens to a directory specified by
  /// the extension guid.  When new files (IFP packages) arrives in that directory an event will look at the package type
  /// and determine if it is any data that should be forwarded to the extension or if it is a policy routing server message.</para>
  /// <para>The class also create and shares a In and Out directory to the "Authenticated users" group,
  /// that is where clients put their packages when they want to deliver it to the server.
  /// Directories are created in the Registry value "DataDirectory" in the Registry path specified by RegistryPath.
  /// The In directory is shared by the name specified in IfpShare and the out directory should be shared
  /// from Software\Microsoft\GroupPoliicy\IFP registry path, valueName dataDirectory (This is normally
  /// handled by the Microsoft IFP Server service).</para>
  /// </summary>
  /// <remarks>This class can also act as a routing server (specified by <see cref="ParentServer"/>).  When
  /// the server receives new packages, it will forward all packages belonging to the specified extension to
  /// the parent server.</remarks>
  public class IfpServer : IfpBase
  {
    // ACL:
    //   (A;OICI;FA;;;BA)     - Built-In Administrators
    //   (A;OICI;0x1301bf;;;AU) - Authenticated Users
    private const string InDirectoryPerm = "D:AR(A;OICI;FA;;;BA)(A;OICI;0x1301bf;;;AU)";

    /// <summary>
    /// Sentinel queued once per worker by Stop. Each worker exits after taking one.
    /// </summary>
    private const string ThreadExitCommand = "TIME_TO_EXIT";

    private const string RegistryPath = @"Software\DalnoVik\Ifp2";
    
    /// <summary>
    /// Delegate for processing feedback data
    /// </summary>
    /// <param name="extensionFeedBackData"></param>
    public delegate void ProcessExtensionFeedbackDataDelegate(string extensionFeedBackData);

    readonly ProcessExtensionFeedbackDataDelegate _processExtensionFeedbackDataDelegates;
    readonly string _errorDirectory;

    readonly string _inDirectory;

    readonly string _outDirectory;

    DirectoryWatcher _dirWatcher;

    IfpFlags _ifpFlags = IfpFlags.None;

    IfpServerRouting _ifpRouting;

    int _numberOfMillisecondsToWaitForThread = 10000;

    int _numberOfWorkerThreads = 1;

    string _parentServer;

    BlockingQueue<string> _queue;

    string _schedule;

    Thread[] _workerThreads;


    /// <summary>
    /// Initializes a new instance of the <see cref="IfpServer"/> class.
    /// </summary>
    /// <param name="gpExtensionGuid">The GP extension GUID.</param>
    /// <param name="processExtensionFeedbackDataDelegate">The process extension feedback data delegate.</param>
    public IfpServer(Guid gpExtensionGuid, ProcessExtensionFeedbackDataDelegate processExtensionFeedbackDataDelegate)
    {
      // Registry DataDirectory is required. In is created, ACL'd and shared as IFPDATA. Each
      // extension gets In, Out and Error subfolders named by its braced, lowercase GUID, matching
      // the \\host\IFPDATA\{ext} path that SendPackage writes to.
      Tracer.LogEntrance(gpExtensionGuid.ToString("B"));

      if (processExtensionFeedbackDataDelegate != null)
      {
        // Unless Flags includes RoutingOnlyServer, ProcessFile invokes this delegate for every
        // package, so a delegate must be supplied.
        _processExtensionFeedbackDataDelegates += processExtensionFeedbackDataDelegate;
      }

      // get Data directory
      string ifpDataDirectory = GetRegistryValue(RegistryPath, "DataDirectory");
      if (ifpDataDirectory == null)
      {
        throw new Exception(string.Format(CultureInfo.InvariantCulture, "Registry value {0} not found in key {1}", RegistryPath, "DataDirectory"));
      }

      // create In dir
      CreateIfpDirectory(ifpDataDirectory + @"\In", InDirectoryPerm, IfpShare);
      _inDirectory = ifpDataDirectory + @"\In\" + gpExtensionGuid.ToString("B");
      Directory.CreateDirectory(_inDirectory);

      // create Out dir
      _outDirectory = ifpDataDirectory + @"\Out\" + gpExtensionGuid.ToString("B");
      Directory.CreateDirectory(_outDirectory);

      // create error dir
      _errorDirectory = ifpDataDirectory + @"\Error\" + gpExtensionGuid.ToString("B");
      Directory.CreateDirectory(_errorDirectory);

      Tracer.LogExit();
    }


    /// <summary>
    /// Starts this instance.
    /// </summary>
    public void Start()
    {
      Tracer.LogEntrance();

      int counter = _numberOfWorkerThreads;
      // The queue holds one item more than there are workers, e.g. 2 for the default single
      // worker.
      int capacity = counter + 1;

      // create a blocking queue
      _queue = new BlockingQueue<string>(capacity);

      // create worker threads
      _workerThreads = new Thread[counter];

      for (int i = 0; i < counter; i++)
      {
        _workerThreads[i] = new Thread(WorkerThread);
        _workerThreads[i].Name = "Worker Thread " + i;
        _workerThreads[i].Start();
      }

      // ParentServer, Schedule and NumberOfWorkerThreads are only read in Start, so set them
      // first. Workers start before the watcher so the first queued file already has a consumer.
      _dirWatcher = new DirectoryWatcher(_inDirectory, "*.IFP", FileReceived);
      _dirWatcher.Start();

      if (_parentServer != null)
      {
        // Routing forwards what ProcessFile copies into the Out directory.
        _ifpRouting = _schedule == null ? new IfpServerRouting(_outDirectory, _parentServer) : new IfpServerRouting(_outDirectory, _parentServer, _schedule);
        _ifpRouting.Start();
      }

      Tracer.LogExit();
    }

    #region private methods

    /// <summary>
    /// A failure on one file is logged and the loop continues. Only the exit command or an abort
    /// ends the thread.
    /// </summary>
    void WorkerThread()
    {
      Tracer.LogEntrance(Thread.CurrentThread.ManagedThreadId);

      while (true)
      {
        try
        {
          if (Tracer.Enabled)
          {
            Tracer.Log("Listening on queue...");
          }

          // block for a while if the queue is empty and events are not signaled
          string file = _queue.Dequeue();

          // it is exit time, then exit the loop (e.g. stop working)
          if (file == ThreadExitCommand)
          {
            if (Tracer.Enabled)
            {
              Tracer.Log("Time to stop working, exit command received ({0})", ThreadExitCommand);
            }
            break;
          }

          ProcessFile(file);
        }
        catch (ThreadAbortException e)
        {
          Tracer.LogExit(e);
          // Just move on, we're stopping...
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
    /// Stops this instance.
    /// </summary>
    public void Stop()
    {
      Tracer.LogEntrance();

      // The watcher stops first so no file name is queued after the exit commands.
      _dirWatcher.Stop();

      if (_workerThreads != null)
      {
        // put exit message to worker threads in the queue
        if (Tracer.Enabled)
        {
          Tracer.Log("Sending {0} command to all worker threads", ThreadExitCommand);
        }
        foreach (Thread t in _workerThreads)
        {
          // Exit commands queue behind any pending file names, so those files are processed before
          // the workers stop.
          _queue.Enqueue(ThreadExitCommand);
        }

        // Allow the remaining threads to complete before exiting the onstop routine
        if (Tracer.Enabled)
        {
          Tracer.Log("Waiting for all worker threads to stop working...");
        }

        foreach (Thread t in _workerThreads)
        {
          // Threads are joined one after another, so a full stop can take up to workers × timeout
          // before any Abort.
          bool finished = t.Join(_numberOfMillisecondsToWaitForThread);
          if (!finished)
          {
            if (Tracer.Enabled)
            {
              Tracer.Log("Worker thread did not stop successfully, kill it!");
            }
            t.Abort();
          }
        }
      }
      else
      {
        if (Tracer.Enabled)
        {
          Tracer.Log("No working threads has been started!");
        }
      }
      if (_ifpRouting != null)
      {
        _ifpRouting.Stop();
      }

      Tracer.LogExit();
    }


    /// <summary>
    /// Files the received.
    /// </summary>
    /// <param name="fileName">The file.</param>
    public void FileReceived(string fileName)
    {
      // Errors are logged rather than thrown back into the watcher. A file that fails to queue
      // stays in In.
      Tracer.LogEntrance(fileName);

      try
      {
        if (Tracer.Enabled)
        {
          Tracer.Log("Put the filename on the queue...");
        }
        // put the filename to some worker thread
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
    /// Gets or sets the flags. See IfpFlags
    /// </summary>
    /// <value>IfpFlags</value>
    public IfpFlags Flags
    {
      get { return _ifpFlags; }
      set { _ifpFlags = value; }
    }


    /// <summary>
    /// Gets or sets the number of worker threads, default value is 1.
    /// </summary>
    /// <value>The number of worker threads.</value>
    public int NumberOfWorkerThreads
    {
      get { return _numberOfWorkerThreads; }
      set { _numberOfWorkerThreads = value; }
    }


    /// <summary>
    /// Gets or sets the number of milliseconds to wait for thread, default value is 10000 (10 seconds)
    /// </summary>
    /// <value>The number of milliseconds to wait for thread.</value>
    public int NumberOfMillisecondsToWaitForThread
    {
      get { return _numberOfMillisecondsToWaitForThread; }
      set { _numberOfMillisecondsToWaitForThread = value; }
    }

    
    /// <summary>
    /// Returns null for a missing key or value and for any read error. A non-string value fails the
    /// cast and also yields null.
    /// </summary>
    static string GetRegistryValue(string key, string value)
    {
      Tracer.LogEntrance(key, value);

      string val = null;
      try
      {
        using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
        {
          if (subKey != null)
            val = (string)subKey.GetValue(value);
        }
      }
      catch
      {
      }

      Tracer.LogExit(val);
      return val;
    }


    static void CreateIfpDirectory(string directoryName, string sddl, string shareName)
    {
      Tracer.LogEntrance(directoryName, sddl, shareName);

      Directory.CreateDirectory(directoryName);

      // An empty SDDL leaves the inherited ACL in place.
      if (sddl.Length > 0)
      {
        Authorization.SetSecurityWithSDDL(directoryName, sddl);
      }

      if (shareName.Length > 0)
      {
        if (Tracer.Enabled)
        {
          Tracer.Log(string.Format(CultureInfo.InvariantCulture, "Share directory {0} as {1}", directoryName, shareName));
        }
        try
        {
          Share.CreateShare(Dns.GetHostName(), directoryName, shareName, "", false);
        }
        catch (Win32Exception e)
        {
          // Error code 2118 is accepted like 0. Any other code aborts server construction.
          if (e.NativeErrorCode != 0 && e.NativeErrorCode != 2118)
          {
            throw new Exception(string.Format(CultureInfo.InvariantCulture, "Failed to share {0} as {1} ({2})", directoryName, shareName, e.ErrorCode));
          }
        }
      }

      Tracer.LogExit();
    }


    void ProcessFile(string file)
    {
      Tracer.LogEntrance(file);

      try
      {
        FileAttributes attr = File.GetAttributes(file);
        // The flag is cleared so the Delete or Move at the end can succeed on a read-only file.
        if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          if (Tracer.Enabled)
          {
            Tracer.Log("Remove read-only attribute");
          }
          // Subtracting is safe only because the bit is known to be set.
          attr -= FileAttributes.ReadOnly;
          File.SetAttributes(file, attr);
        }

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(file);

        // Is the server a routing server
        if (_parentServer != null)
        {
          if (Tracer.Enabled)
          {
            Tracer.Log("Copy packet to directory {0}", _outDirectory);
          }

          // A routing server copies every package before its signature is checked, overwriting any
          // same-named file in Out.
          File.Copy(file, _outDirectory+"\\"+Path.GetFileName(file), true);

        }

        // Should the server also do something about feedback data
        if (!_ifpFlags.HasFlag(IfpFlags.RoutingOnlyServer))
        {
          // The signature is verified and stripped before deserializing. A failed check throws,
          // and the file is moved to Error.
          VerifyXmlSignature(xmlDoc);

          IfpPackage package = IfpPackage.Deserialize(xmlDoc);

          // base64 decode the packet
          byte[] data = package.IsCompressed ? Decompress(Convert.FromBase64String(package.Data)) : Convert.FromBase64String(package.Data);

          // get the encoding
          Encoding encoding = package.Encoding == null ? Encoding.Unicode : Encoding.GetEncoding(package.Encoding);

          if (Tracer.Enabled)
          {
            Tracer.Log("Decoding data using {0}", encoding.WebName);
          }

          // get the string
          string result = encoding.GetString(data);

          if (Tracer.Enabled)
          {
            Tracer.Log("Forward data to extension");
          }

          // Call the Extension Function with the feedback data
          _processExtensionFeedbackDataDelegates.Invoke(result);
        }
        if (Tracer.Enabled)
        {
          Tracer.Log("Delete file {0} from In directory", file);
        }
        // Deletion happens only after the package has been fully handled.
        File.Delete(file);
      }
      catch (IOException e)
      {
        // I/O failures, such as a file still held open, log only a warning. The file stays in In.
        if (Tracer.Enabled)
        {
          Tracer.Log(e.Message);
        }
        Logger.LogToEventLog(e.Message, System.Diagnostics.EventLogEntryType.Warning);
      }
      catch (Exception e)
      {
        // Other failures (bad XML, signature, base64, gzip or encoding) move the file to Error.
        Logger.LogExceptionToEventLog(e);

        // Move the file to the Error directory for safe keeping
        if (Tracer.Enabled)
        {
          Tracer.Log("Move file {0} to Error directory", file);
        }
        // can't move if dest file exists... so must delete it first
        File.Delete(_errorDirectory + "\\" + Path.GetFileName(file));
        // If this move throws, the exception leaves ProcessFile and WorkerThread logs it.
        File.Move(file, _errorDirectory + "\\" + Path.GetFileName(file));

      }
      Tracer.LogExit();
    }

    #endregion
  }
}
