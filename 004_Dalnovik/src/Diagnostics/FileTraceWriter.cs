/*
 * Appends trace messages as UTF-16 lines to a configured file. The lock object and the initialized
 * flag are shared with every FileTraceWriter in the application domain through AppDomain data. The
 * first Write creates the folder and, if ClearFile is set, moves the old file to the backup path.
 * After that, each Write retries the append on IOException, re-initializes if the configured path
 * changed, and rotates to the single backup once the tracked size exceeds the limit. Failures
 * inside the locked write step are swallowed, except thread aborts.
 */
using System;
using System.IO;
using System.Text;

namespace Dalnovik.Diagnostics
{
    public class FileTraceWriter : TraceWriterBase
    {
        /// <summary>
        /// These are AppDomain data keys, so the lock and the flag belong to the application domain
        /// rather than to one instance or one Config.
        /// </summary>
        private const string FileLockObjectParameterName = "Tracer.FileTraceWriter.Lock";
        private const string IsInitializedParameterName = "Tracer.FileTraceWriter.IsInitializedParameterName";

        private string _filePath;
        /// <summary>
        /// Holds the stream position after the last successful append; it is compared with
        /// Config.MaxBytesFileSize after each write.
        /// </summary>
        private Int64 _currentFileSize;

        /// <summary>
        /// Creates the lock only when none is stored in the domain yet, so every instance in the
        /// domain locks the same object.
        /// </summary>
        static FileTraceWriter()
        {
            if (FileLock == null)
            {
                FileLock = new object();
            }
        }

        public FileTraceWriter(FileWriterConfig config)
        {
            Config = config;
        }

        public FileWriterConfig Config { get; private set; }

        private static object FileLock
        {
            get
            {
                var obj = AppDomain.CurrentDomain.GetData(FileLockObjectParameterName);
                return obj;
            }
            set { AppDomain.CurrentDomain.SetData(FileLockObjectParameterName, value); }
        }

        /// <summary>
        /// The flag is shared per domain: once any instance has initialized, other instances skip
        /// InitializeFileWriter. They leave _filePath unset until CheckForFileNameChange sees it
        /// differ from Config.FilePath and initializes them.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                var isInitialized = AppDomain.CurrentDomain.GetData(IsInitializedParameterName);
                if (isInitialized == null)
                {
                    return false;
                }

                return (bool) isInitialized;
            }
            set { AppDomain.CurrentDomain.SetData(IsInitializedParameterName, value); }
        }

        private void InitializeFileWriter(bool clearFile = false)
        {
            lock (FileLock)
            {
                _filePath = Config.FilePath;
                var folder = Path.GetDirectoryName(Config.FilePath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // With clearFile set, the existing file becomes the backup so the log starts
                // empty; later re-initializations pass false.
                if (clearFile)
                {
                    MoveFileToBackup();
                }

                IsInitialized = true;
            }
        }

        public override void Write(string message)
        {
            if (!IsInitialized)
            {
                InitializeFileWriter(Config.ClearFile);
            }

            lock (FileLock)
            {
                try
                {
                    // Makes five attempts: the loop tests 5, 4, 3, 2 and 1 before each try and
                    // sleeps 100 ms after every failed attempt. A file held elsewhere therefore
                    // delays this call by about half a second before the message is dropped.
                    var retry = 5;
                    while (retry-- > 0)
                    {
                        if (TryWriteMessage(message))
                            break;

                        System.Threading.Thread.Sleep(100);
                    }
                    CheckForFileNameChange();
                    CheckForFileSizeOverflow();
                }
                catch(System.Threading.ThreadAbortException)
                {
                    // Rethrown so that the general handler below does not swallow a thread abort;
                    // the same pattern recurs throughout these writers and loggers.
                    throw;
                }
                catch (Exception)
                {
                    //// Ignore all exceptions
                }
            }
        }

        private bool TryWriteMessage(string message)
        {
            // Only IOException, such as the file being in use by another process, reports failure
            // and triggers a retry. Every other exception counts as success, so the message is
            // dropped without retrying.
            bool success = true;

            try
            {
                using (var writer = new StreamWriter(Config.FilePath, true, Encoding.Unicode))
                {
                    writer.WriteLine(message);

                    // This position is the size measure used by CheckForFileSizeOverflow.
                    _currentFileSize = writer.BaseStream.Position;
                }
            }
            catch (UnauthorizedAccessException)
            {
                //// There is a bug in .net that return UnauthorizedAccessException instead of DirectoryNotFoundException
                //// that is thrown when the folder is not exists (or can't be accessed). We manually create new folder if it's wasn't exists
                //// before  (from the FileWriterConfig). 
            }
            catch (System.Security.SecurityException)
            {
                // System.Security.SecurityException is thrown when the caller doesn't have permissions to write in the location (or folder doesn't exists).
            }
            catch (System.Threading.ThreadAbortException)
			{
			    throw;
			}
			catch(IOException)
			{
			    success = false;
			}
            catch (Exception)
            {
                //// Ignore all exceptions
            }
            return success;
        }

        /// <summary>
        /// Reinitialize the file writer if the file name has changed
        /// </summary>
        private void CheckForFileNameChange()
        {
            // A changed Config.FilePath, or an instance that never initialized itself, re-runs
            // initialization against the new path and creates its folder; the old file is left
            // where it is.
            if (Config.FilePath != _filePath)
            {
                try
                {
                    InitializeFileWriter();
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch (Exception)
                {
                    //// Ignore all exceptions
                }
            }
        }

        /// <summary>
        /// Backup file and restart the writer if the file is too big
        /// </summary>
        private void CheckForFileSizeOverflow()
        {
            // Example: with MaxBytesFileSize 1000 and a tracked position of 1024, the file
            // replaces the backup and the next write starts a new file.
            if (_currentFileSize > Config.MaxBytesFileSize)
            {
                MoveFileToBackup();

                try
                {
                    InitializeFileWriter();
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch (Exception)
                {
                    //// Ignore all exceptions
                }
            }
        }

        
        private void MoveFileToBackup()
        {
            try
            {
                // The previous backup is deleted first because File.Move fails when the target
                // exists, so only one backup generation is kept.
                File.Delete(Config.TraceBackupFile);
                if (File.Exists(Config.FilePath))
                {
                    File.Move(Config.FilePath, Config.TraceBackupFile);
                }
            }
            catch(System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
        }

        public override void WriteError(string message)
        {
            Write(message);
        }
    }
}
