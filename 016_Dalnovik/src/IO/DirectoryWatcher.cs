using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;

namespace Dalnovik.IO
{
    /// <summary>
    /// A directory watcher using native API's.
    /// The NET alternative is FileSystemWatcher which has all the same flaws as the native API's (FindFirstChangeNotification etc.)
    /// Both the native API and FileSystemWatcher uses an asynchronious mechanism instead of handling every file from the buffers: http://msdn.microsoft.com/en-us/library/windows/desktop/aa365465.aspx.
    /// 
    /// It's also possible to use the overly complex native ReadDirectoryChangesW which doesn't have the flaw but has probably other flaws.
    /// </summary>
    public class DirectoryWatcher : IDisposable
    {
        // Keep track of the last nine processed files.
        // Files are deleted when we are finished with processing, which means that it should be impossible
        // to process the file twice. Unfortunately, this happens every so often and since we can't be sure
        // the same file isn't modified and iteratet over again, we always wait a little for each file.
        private static readonly Queue<String> ProcessedFiles = new Queue<String>(12);
        
        /// <summary>
        /// Win32 declarations used by the watcher. Every call passes SetLastError so failures can
        /// be read with Marshal.GetLastWin32Error.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Sequential layout mirrors WIN32_FIND_DATA field by field. Reordering or removing a
            /// field shifts FileName, and the marshaller then reads the wrong bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            internal class FindData
            {
                public int FileAttributes;
                public int CreationTimeLowDateTime;
                public int CreationTimeHighDateTime;
                public int LastAccessTimeLowDateTime;
                public int LastAccessTimeHighDateTime;
                public int LastWriteTimeLowDateTime;
                public int LastWriteTimeHighDateTime;
                public int NFileSizeHigh;
                public int NFileSizeLow;
                public int DwReserved0;
                public int DwReserved1;

                /// <summary>
                /// 260 characters is MAX_PATH, the fixed size of the native name buffer; a
                /// different size breaks the struct layout.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
                public string FileName;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
                public string AlternateFileName;
            }

            /// <summary>
            /// Flag values for FindFirstChangeNotification. Only FileNotifyChangeFileName is used,
            /// so the watcher wakes on files being created, renamed or deleted, not on writes.
            /// </summary>
            internal enum FileNotifyFilter : int
            {
                FileNotifyChangeFileName = 0x00000001,
                FileNotifyChangeDirName = 0x00000002,
                FileNotifyChangeAttributes = 0x00000004,
                FileNotifyChangeSize = 0x00000008,
                FileNotifyChangeLastWrite = 0x00000010,
                FileNotifyChangeLastAccess = 0x00000020,
                FileNotifyChangeCreation = 0x00000040,
                FileNotifyChangeSecurity = 0x00000100,
            }

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern IntPtr FindFirstFile(string fileName, [In, Out] FindData findFileData);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool FindNextFile(IntPtr handle, [In, Out] FindData findFileData);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool FindClose(IntPtr handle);
            /// <summary>
            /// Returning a SafeWaitHandle lets the handle be attached to a WaitHandle and passed to
            /// WaitHandle.WaitAny together with the stop event.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern SafeWaitHandle FindFirstChangeNotification(string path, bool sub, FileNotifyFilter filter);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
            internal static extern bool FindNextChangeNotification(SafeWaitHandle handle);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
            internal static extern bool FindCloseChangeNotification(SafeWaitHandle handle);
        }

        private readonly DirectoryChangedCallback _dirChangedCallbacks;
        private readonly String _directory;
        private readonly String _filter;
        /// <summary>
        /// FindFirstFile signals failure or no match with INVALID_HANDLE_VALUE (-1), not with zero.
        /// </summary>
        private readonly IntPtr _invalidFileHandle = new IntPtr(-1);
        private EventWaitHandle _waitStop;
        private Thread _workerThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryWatcher"/> class.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="directoryChangedCallback">The directory changed callback.</param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="DirectoryNotFoundException"></exception>
        public DirectoryWatcher(string directory, string filter, DirectoryChangedCallback directoryChangedCallback)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            if (directoryChangedCallback == null)
            {
                throw new ArgumentNullException("directoryChangedCallback");
            }

            Tracer.LogEntrance(directory, filter);

            // Roots are rejected. For example, "C:\" equals Directory.GetDirectoryRoot("C:\").
            if (directory == Directory.GetDirectoryRoot(directory))
            {
                throw new ArgumentOutOfRangeException(directory, "A root directory cannot be watched");
            }

            var exists = Directory.Exists(directory);

            if (!exists)
            {
                throw new DirectoryNotFoundException();
            }

            _directory = directory;
            // A trailing backslash is guaranteed so that _directory + _filter and _directory +
            // FileName form valid paths. For example, "C:\in" becomes "C:\in\".
            if (_directory[_directory.Length - 1] != '\\')
            {
                _directory += "\\";
            }
            _filter = filter;

            _dirChangedCallbacks += directoryChangedCallback;

            Tracer.LogExit();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the managed resources
            Dispose(true);
            // This object will be cleaned up by the Dispose method. 
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time. 
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts listening on file changes in the directory.
        /// </summary>
        public void Start()
        {
            Tracer.LogEntrance();

            // Create an event to stop the thread
            _waitStop = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Start must run before Stop, because Stop uses _waitStop and _workerThread, which are
            // only assigned here.
            _workerThread = new Thread(ListenerThread);
            _workerThread.Start();
            Tracer.LogExit();
        }

        /// <summary>
        /// Stops listening for file changes in the directory.
        /// </summary>
        public void Stop()
        {
            Tracer.LogEntrance();

            //Signal the Thread to terminate
            _waitStop.Set();

            //give it some time to stop
            var stopped = _workerThread.Join(60*1000);
            // The worker gets 60 * 1000 ms = 60 seconds to finish its current callback. After that
            // it is aborted, and ListenerThread catches the ThreadAbortException.
            if (!stopped)
            {
                _workerThread.Abort();
            }
            
            // The stop event is closed only after the worker has ended or been aborted, so the
            // worker never waits on a closed handle.
            _waitStop.Close();
            Tracer.LogExit();
        }

        /// <summary>
        /// This is the method that gets executed when our thread is spawned
        /// </summary>
        private void ListenerThread()
        {
            Tracer.LogEntrance();

            try
            {
                //need to monitor for no trailing "\"
                var fileWatchPath = _directory.Substring(0, _directory.Length - 1);
                // The stop event sits at index 0. WaitAny reports the lowest signalled index, so a
                // stop request wins when both events are signalled.
                var events = new WaitHandle[2];
                events[0] = _waitStop;
                // This event only serves to carry the change-notification handle assigned on the
                // next line, so that WaitAny can wait on it.
                events[1] = new EventWaitHandle(false, EventResetMode.ManualReset);
                // The watch is non-recursive (false), so changes in subdirectories are ignored.
                events[1].SafeWaitHandle = NativeMethods.FindFirstChangeNotification(fileWatchPath, false, NativeMethods.FileNotifyFilter.FileNotifyChangeFileName);

                if (events[1] == null)
                {
                    var errorCode = Marshal.GetLastWin32Error();
                    Logger.LogToEventLog(String.Format(CultureInfo.InvariantCulture, "FindFirstChangeNotification failed with code {0}", errorCode), System.Diagnostics.EventLogEntryType.Error);
                }
                else
                {
                    Tracer.Log("Process existing files");
                    var continueProcessing = ProcessDirectory(); //process the directory to maybe catch the files we may have missed while setting up the notification
                    while (continueProcessing) //loop while we haven't been told to stop and we don't have any errors
                    {
                        Tracer.Log("Wait for changes in directory or stop event...");
                        // Blocks with no timeout; only a stop request or a file-name change wakes
                        // the thread.
                        var i = WaitHandle.WaitAny(events);
                        if (i == 0)
                        {
                            Tracer.Log("Time to stop listening for changes in directory!");
                            break; //we were signaled to stop
                        }

                        if (i == 1) //the directory has unnotified changes
                        {
                            Tracer.Log("File change notifications received, process files");
                            continueProcessing = ProcessDirectory();
                            if (!continueProcessing)
                            {
                                break; //we had an error
                            }
                        }

                        // The notification must be re-armed after every wake-up. Without this
                        // call, WaitAny returns at once again for the same change.
                        continueProcessing = NativeMethods.FindNextChangeNotification(events[1].SafeWaitHandle);
                        if (!continueProcessing)
                        {
                            var errorCode = Marshal.GetLastWin32Error();
                            Logger.LogToEventLog(String.Format(CultureInfo.InvariantCulture, "FindNextChangeNotification failed with code {0}", errorCode), System.Diagnostics.EventLogEntryType.Error);
                            break; //we had an error
                        }
                    }

                    // Reached only when the loop ends; if an exception is thrown, this close is
                    // skipped.
                    NativeMethods.FindCloseChangeNotification(events[1].SafeWaitHandle);
                    events[1].SafeWaitHandle.SetHandleAsInvalid();
                }
            }
            catch (ThreadAbortException e)
            {
                /* Thread was aborted because we took too long to stop it; just log that we gave up waiting*/
                Logger.LogExceptionToEventLog(e);
            }
            catch (Exception e)
            {
                // An exception thrown by the callback ends the worker thread; the exception is
                // logged and watching stops.
                Logger.LogExceptionToEventLog(e);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Processes the current files in the directory.
        /// </summary>
        /// <returns>
        /// True if we should continue processing (i.e. no errors occurred)
        /// </returns>
        private bool ProcessDirectory()
        {
            Tracer.LogEntrance();

            var continueProcessing = true;
            var findData = new NativeMethods.FindData();
            // The search pattern is the directory plus the filter, for example "C:\in\" + "*.xml"
            // gives "C:\in\*.xml".
            var findHandle = NativeMethods.FindFirstFile(_directory + _filter, findData);

            // When nothing matches, the loop is skipped and true is returned, so watching
            // continues.
            if (findHandle != _invalidFileHandle)
            {
                var found = true;
                while (found)
                {
                    Tracer.Log("Processing file '{0}'.", _directory + findData.FileName);
                    // The full path is compared, and the queue is static, so all watcher
                    // instances share it under a lock.
                    var fullName = _directory + findData.FileName;
                    bool seen;
                    lock (ProcessedFiles)
                    {
                        seen = ProcessedFiles.Contains(fullName);
                        if (!seen)
                        {
                            ProcessedFiles.Enqueue(fullName);
                            // Keeps only the nine most recently handed-out names. A file seen earlier
                            // than that is passed to the callback again.
                            while (ProcessedFiles.Count > 9)
                            {
                                ProcessedFiles.Dequeue();
                            }
                        }
                    }

                    if (seen)
                    {
                        Tracer.Log("Processing file twice.");
                    }
                    else
                    {
                        // The callback runs synchronously on the worker thread. A slow callback
                        // delays the next file and the reaction to Stop.
                        _dirChangedCallbacks(_directory + findData.FileName);
                        Tracer.Log("File is now being processed.");
                    }

                    // The stop flag is polled without waiting, between files, so a stop takes
                    // effect only after the current callback returns.
                    var stopRequested = _waitStop.WaitOne(0, false);
                    if (stopRequested)
                    {
                        Tracer.Log("Time to stop listening for changes in directory!");
                        continueProcessing = false;
                        break;
                    }
                    // False means no more matches or an error; either way the loop ends and the
                    // handle is closed.
                    found = NativeMethods.FindNextFile(findHandle, findData);
                }
                NativeMethods.FindClose(findHandle); // Always close find handle
            }

            Tracer.LogExit();
            return continueProcessing;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DirectoryWatcher"/> class.
        /// </summary>
        ~DirectoryWatcher()
        {
            // Dispose of unmanaged resources
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose stops a still running worker thread and closes the stop event.
            if (disposing && _workerThread != null && _workerThread.IsAlive)
            {
                Stop();
            }
            if (disposing && _waitStop != null)
            {
                _waitStop.Close();
            }
        }
    }
}
