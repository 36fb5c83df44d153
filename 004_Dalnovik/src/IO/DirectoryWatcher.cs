using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;

namespace Dalnovik.Io
{
    /// <summary>
    /// Watches a directory for files matching a filter and invokes a delegate once for each file
    /// that has not been processed recently.
    /// 
    /// It uses the Windows API FindFirstChangeNotification to get notified when file names change
    /// in the directory.
    /// </summary>
    public class DirectoryWatcher
    {
        /// <summary>
        /// Flags for FindFirstChangeNotification. The listener uses only FileNotifyChangeFileName,
        /// which fires on file creation, rename and deletion.
        /// </summary>
        private enum FileNotifyFilter
        {
            /// <summary>
            /// Any file name change in watched directory or subdirectory will cause a change notification wait operation to return.
            /// Changes include renaming, creating, or deleting a file name.
            /// </summary>
            FileNotifyChangeFileName=0x00000001,
            /// <summary>
            /// Any directory-name change in watched directory or subdirectory will cause the change notification wait operation
            /// to return. Changes include creating or deleting a directory.
            /// </summary>
            FileNotifyChangeDirName=0x00000002,
            /// <summary>
            /// Any attribute change in watched directory or subdirectory will cause a change notification wait operation to return.
            /// </summary>
            FileNotifyChangeAttributes=0x00000004,
            /// <summary>
            /// Any file-size change in watched directory or subdirectory will cause a change notification wait operation to return.
            /// The operating system detects a change in file size only when the file is written to the disk.
            /// For operating systems that use extensive caching, detection occurs only when the cache is sufficiently flushed.
            /// </summary>
            FileNotifyChangeSize=0x00000008,
            /// <summary>
            /// Any change to the last write-time of files in watched directory or subdirectory will cause the wait operation
            /// to return. The operating system detects a change to the last write-time only when the file is written to the disk.
            /// For operating systems that use extensive caching, detection occurs only when the cache is sufficiently flushed.
            /// </summary>
            FileNotifyChangeLastWrite=0x00000010,
            /// <summary>
            /// Any change to the last access time of files in watched directory or subdirectory will cause the change notification
            /// wait operation to return.
            /// </summary>
            FileNotifyChangeLastAccess=0x00000020,
            /// <summary>
            /// Any change to the creation time of files in watched directory or subdirectory will cause the change notification wait
            /// operation to return. The operating system detects a change to the creation time only when the file is written
            /// to the disk. For operating systems that use extensive caching, detection occurs only when the cache is
            /// sufficiently flushed.
            /// </summary>
            FileNotifyChangeCreation=0x00000040,
            /// <summary>
            /// Any security-descriptor change in watched directory or subdirectory will cause the change notification wait
            /// operation to return.
            /// </summary>
            FileNotifyChangeSecurity=0x00000100
        }

        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern SafeWaitHandle FindFirstChangeNotification(string path, bool sub, FileNotifyFilter filter);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true)]
        private static extern bool FindNextChangeNotification(SafeWaitHandle handle);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true)]
        private static extern bool FindCloseChangeNotification(SafeWaitHandle handle);

        private readonly DirectoryChangedDelegate dirChangedDelegates;
        private readonly string directory;
        private readonly string filter;
        private Thread workerThread;
        private EventWaitHandle waitStop;
        // Result code for noninitialized handle value. Because handle value is structure
        // it is 'invalid'. There is property IsInvalid but static cannot be accessed
        // by instance element.
        private readonly IntPtr InvalidFileHandle=new IntPtr(-1);

        /// <summary>
        /// Creates a directory watcher on the specified directory and particular file name filter.
        /// The delegate is invoked for every new file matching the filter.
        /// </summary>
        /// <param name="directory">Particular directory you want watch.</param>
        /// <param name="filter">File filter, ex: *.txt</param>
        /// <param name="dirChangedDelegate">Delegate to give events</param>
        public DirectoryWatcher(string directory, string filter, DirectoryChangedDelegate dirChangedDelegate)
        {
            if(directory == null)
                throw new ArgumentNullException("directory");
            if (filter == null)
                throw new ArgumentNullException("filter");
            if (dirChangedDelegate == null)
                throw new ArgumentNullException("dirChangedDelegate");

            Dalnovik.Diagnostics.Tracer.LogEntrance(directory, filter);
            
            // directory cannot be root directory. There is perfomance damage in file monitor
            // API specification for such usage so exception will be thrown in constructor.
            if(directory==Directory.GetDirectoryRoot(directory))
                throw new ArgumentOutOfRangeException(directory,"A root directory cannot be watched");
            
            // To just give the user-friendly IO exception i check directory existence here.
            bool exists=Directory.Exists(directory);
            if(!exists)
                throw new DirectoryNotFoundException();
            
            // FindFirstChangeNotification API want directory without "\" on last character.
            // I agree with that (path to file or directory cannot end with \) but it is
            // inconsistent with rest .NET Path class members (GetDirectoryName,GetFilename...)
            this.directory=directory;
            // A trailing backslash is kept, so that the directory can be concatenated directly
            // with the filter and with found file names. ListenerThread strips it again for the
            // notification call.
            if(this.directory[this.directory.Length-1]!='\\')
                this.directory+="\\";
            
            this.filter = filter;
            this.dirChangedDelegates += dirChangedDelegate;

            Dalnovik.Diagnostics.Tracer.LogExit();
        }
        
        /// <summary>
        /// Worker thread.
        /// </summary>
        
        private void ListenerThread()
        {
            // Runs on the worker thread. It processes the files already present, then processes
            // the directory again each time a notification arrives, until the stop event is set or
            // a notification call fails.
            Tracer.LogEntrance();
            
            try
            {
                // Just create change notifier handle.
                string path = this.directory.Substring(0, this.directory.Length - 1);
                // Slot 0 holds the stop event and slot 1 holds the change handle. The index checks
                // below rely on this order, and WaitAny reports the lowest signalled index, so a
                // stop takes priority.
                WaitHandle[] handles = new WaitHandle[2];
                handles[0] = waitStop;
                // The event's native handle is replaced by the change-notification handle, so
                // WaitAny can wait on it like any other handle.
                handles[1] = new EventWaitHandle(false, EventResetMode.ManualReset);
                handles[1].SafeWaitHandle=FindFirstChangeNotification(path, false, FileNotifyFilter.FileNotifyChangeFileName);
                
                if (handles[1] == null)
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    Logger.LogToEventLog(string.Format("FindFirstChangeNotification failed with code {0}", errorCode), EventLogEntryType.Error);
                    Tracer.LogExit();
                    return;
                }

                if (Tracer.Enabled)
                    Tracer.Log("Process existing files");
                // Existing files are processed before the first wait, so files created before
                // Start are not missed.
                bool continueListen = ProcessDirectory();
                
                // A kind of infinite loop here.
                while (continueListen)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("Wait for changes in directory or stop event...");
                    // Waiting for stop event or change notification.
                    int index = WaitHandle.WaitAny(handles);

                    // If stop event is signaled then exit thread.
                    if (index == 0)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Time to stop listening for changes in directory!");
                        break;
                    }
                    // Otherwise proceed file events and wait again.
                    else if (index == 1)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("File change notifications received, process files");
                        // A notification only says that something changed. The whole directory is
                        // scanned again, and names seen recently are skipped.
                        continueListen = ProcessDirectory();

                        if (!continueListen)
                            break;
                    }
            
                    // Prepare event again.
                    continueListen = FindNextChangeNotification(handles[1].SafeWaitHandle);
            
                    // Check if it failed.
                    if (!continueListen)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        Logger.LogToEventLog(string.Format("FindNextChangeNotification failed with code {0}", errorCode), EventLogEntryType.Error);
                        break;
                    }
                }

                // Close event handle.
                FindCloseChangeNotification(handles[1].SafeWaitHandle);
                handles[1].SafeWaitHandle.SetHandleAsInvalid();
            }
            catch (ThreadAbortException e)
            {
                Dalnovik.Diagnostics.Logger.LogExceptionToEventLog(e);
            }
            catch (Exception e)
            { 
                Dalnovik.Diagnostics.Logger.LogExceptionToEventLog(e);
            }
            
            Tracer.LogExit();
        }
        
        /// <summary>
        /// Native Win32 API calls. There is no FindFirstFile FCL wrapper implemented in System.IO.
        /// </summary>
        [DllImport("Kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        public static extern IntPtr FindFirstFile(string fileName, [In, Out] FindData findFileData );
        [DllImport("Kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        public static extern bool FindNextFile(IntPtr handle, [In, Out] FindData findFileData );
        [DllImport("Kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        public static extern bool FindClose(IntPtr handle);

        /// <summary>
        /// This queue is static, so every DirectoryWatcher in the process shares one history of
        /// file names. Names are stored with their directory.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<string> processedFiles = new System.Collections.Generic.Queue<string>(12);
        /// <summary>
        /// Watches files in the directory and invoke the delegate if it is a new file
        /// that has not been processed before.
        /// </summary>
        /// <returns>Indicates if more notifications should be processed</returns>
        private bool ProcessDirectory()
        {
            Dalnovik.Diagnostics.Tracer.LogEntrance();

            bool result = true;
            FindData findData=new FindData();
            
            // Get first file in the directory and enter the loop.
            IntPtr handle=FindFirstFile(directory+filter,findData);
            
            // If handle is valid (INVALID_HANDLE_VALUE was not returned by FindFirstFile).
            if(handle != InvalidFileHandle)
            {
                bool found = true;
                
                // A kind of infinite loop.
                while(found)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("Processing file '{0}'.", directory + findData.fileName);

                    string fullName = directory + findData.fileName;
                    bool seen;
                    lock (processedFiles)
                    {
                        seen = processedFiles.Contains(fullName);
                        if (!seen)
                        {
                            processedFiles.Enqueue(fullName);
                            // Only the nine most recent names are kept. A tenth new file pushes out
                            // the oldest, so if that file is still present, the next scan reports it
                            // again.
                            while (processedFiles.Count > 9)
                                processedFiles.Dequeue();
                        }
                    }

                    if (seen)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Processing file twice.");
                    }
                    else
                    {
                        // Beware it is file watcher, directory name contains "\" on the end.
                        dirChangedDelegates(directory + findData.fileName);

                        if (Tracer.Enabled)
                            Tracer.Log("File is now being processed.");
                    }

                    // Check stop event.
                    bool timeToStop = waitStop.WaitOne(0, false);
                    // Checking between files lets Stop end a long scan without waiting for every
                    // file.
                    if (timeToStop)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Time to stop listening for changes in directory!");
                        result = false;
                        break;
                    }

                    // Get another file.
                    found = FindNextFile(handle, findData);
                }

                // Close find enumerator.
                FindClose(handle);
            }
            
            Dalnovik.Diagnostics.Tracer.LogExit();
            
            return result;
        }

        /// <summary>
        /// This class is just partly tested and all fields are not implemented (use only file name in field fileName).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public class FindData
        {
            public int fileAttributes;
            public int creationTime_lowDateTime;
            public int creationTime_highDateTime;
            public int lastAccessTime_lowDateTime;
            public int lastAccessTime_highDateTime;
            public int lastWriteTime_lowDateTime;
            public int lastWriteTime_highDateTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]
            public string fileName;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)]
            public string alternateFileName;
        }

        /// <summary>
        /// Simple public method to start watching.
        /// </summary>
        public void Start()
        {
            Dalnovik.Diagnostics.Tracer.LogEntrance();
            
            // Create worker thread.
            waitStop = new EventWaitHandle(false, EventResetMode.ManualReset);
            workerThread = new Thread(new ThreadStart(ListenerThread));
            workerThread.Start();
            
            Dalnovik.Diagnostics.Tracer.LogExit();
        }
        
        /// <summary>
        /// Simple public method to stop watching.
        /// </summary>
        public void Stop()
        {
            Dalnovik.Diagnostics.Tracer.LogEntrance();
            
            // Stop working thread.
            waitStop.Set();

            // The worker gets up to 60 seconds to finish the current delegate call. After that it
            // is aborted, and the abort is logged by ListenerThread.
            bool gracefullStop = workerThread.Join(60000);
            if (!gracefullStop)
                workerThread.Abort();

            waitStop.Close();
            
            Dalnovik.Diagnostics.Tracer.LogExit();
        }

        public delegate void DirectoryChangedDelegate(string file);
    }
}
