using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;
using Microsoft.Win32;

namespace Dalnovik.Net.NamedPipes
{
    /// <summary>
    /// A class to communicate with a Named Pipe
    /// </summary>
    /// <remarks>
    /// NamedPipe Nomenclature
    /// The name of the pipe can be something like \\Servername\pipe\Pipename, where
    /// servername can be a dot for local server, an ip-address or a dns name.
    /// Pipename is the name of the pipe. The name can also be a unc path
    /// like \\Servername\c$\sharedfolder\pipes\Pipename. But keep in mind that
    /// DFS is not supported when Unc paths are used for pipes!
    /// </remarks>
    public class NamedPipeClient : IDisposable
    {
        #region DLL imports
        //declares that are used by the kernel32.dll to create named pipes

        /// <summary>
        /// Open modes of the pipe
        /// </summary>
        public enum PipeOpenMode : uint
        {
            /// <summary>
            /// The pipe one-way read only
            /// </summary>
            PIPE_ACCESS_INBOUND = 0x00000001,
            ///<summary>
            /// The pipe is one-way write-only
            ///</summary>
            PIPE_ACCESS_OUTBOUND = 0x00000002,
            /// <summary>
            /// The pipe is duplex read and write
            /// </summary>
            PIPE_ACCESS_DUPLEX = 0x00000003
        }

        /// <summary>
        /// The ends of the pipe
        /// </summary>
        public enum PipeEndFlags : uint
        {
            /// <summary>
            /// The client end of the pipe
            /// </summary>
            PIPE_CLIENT_END = 0x00000000,
            /// <summary>
            /// The server end of the pipe
            /// </summary>
            PIPE_SERVER_END = 0x00000001,
        }


        /// <summary>
        /// Read and write modes of the pipe
        /// </summary>
        public enum PipeMode : uint
        {
            /// <summary>
            /// bytes read and written in bytes
            /// </summary>
            PIPE_TYPE_READ_BYTE_WRITE_BYTE = 0x00000000,
            /// <summary>
            /// messages read in bytes and written as messages
            /// </summary>
            PIPE_TYPE_READ_BYTE_WRITE_MESSAGE = 0x00000004,
            /// <summary>
            /// messages read as messages but written in bytes
            /// </summary>
            PIPE_TYPE_READ_MESSAGE_WRITE_BYTE = 0x00000002,
            /// <summary>
            /// the pipe is in message mode for both writing and reading
            /// </summary>
            PIPE_TYPE_READ_MESSAGE_WRITE_MESSAGE = 0x00000006
        }

        /// <summary>
        /// Infinite maximum number of instances.
        /// </summary>
        public const int PIPE_UNLIMITED_INSTANCES = 255;
        /// <summary>
        /// Share Modes for CreateFile
        /// </summary>
        public enum ShareMode
        {
            ///<summary>
            /// Prevents the file from being shared.
            ///</summary>
            NotShared = 0x00000000,
            ///<summary>
            /// Other open operations can be performed on the file for read access.
            ///</summary>
            FILE_SHARE_READ = 0x00000001,
            ///<summary>
            /// Other open operations can be performed on the file for write access.
            ///</summary>
            FILE_SHARE_WRITE = 0x00000002,
            ///<summary>
            /// Other open operations can be performed on the file for delete access.
            ///</summary>
            FILE_SHARE_DELETE = 0x00000004,
        }

        /// <summary>
        /// Access Rights for CreateFile
        /// </summary>
        public enum DesiredAccess : uint
        {
            /// <summary>
            /// Specifies an access mask that grants no access. Access mask values are composed from
            /// both standard and object-specific access rights.
            /// </summary>
            QueryDeviceOnly = 0x00000000,
            ///<summary>
            /// Grants read access to the file. Combine with GENERIC_WRITE for read-write access.
            ///</summary>
            GENERIC_READ = 0x80000000,
            ///<summary>
            /// Grants write access to the file. Combine with GENERIC_READ for read-write access.
            ///</summary>
            GENERIC_WRITE = 0x40000000,
            ///<summary>
            /// Execute access.
            ///</summary>
            GENERIC_EXECUTE = 0x20000000,
            ///<summary>
            /// Grants all possible access rights.
            ///</summary>
            GENERIC_ALL = 0x10000000,
            ///<summary>
            /// Grants delete access.
            ///</summary>
            DELETE = 0x00010000,
            ///<summary>
            /// Grants read access to the security descriptor and owner.
            ///</summary>
            READ_CONTROL = 0x00020000,

            ///<summary>
            /// Grants write access to the discretionary access control list.
            ///</summary>
            WRITE_DAC = 0x00040000,
            ///<summary>
            /// Grants write access to owner.
            ///</summary>
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,
            STANDARD_RIGHTS_REQUIRED = 0x000F0000,
            STANDARD_RIGHTS_READ = 0x00020000,
            STANDARD_RIGHTS_WRITE = 0x00020000,
            STANDARD_RIGHTS_EXECUTE = 0x00020000,

            STANDARD_RIGHTS_ALL = 0x001F0000,
            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,

            ACCESS_SYSTEM_SECURITY = 0x01000000,
            MAXIMUM_ALLOWED = 0x02000000
        }
        /// <summary>
        /// Creation dispositions for CreateFile
        /// </summary>
        public enum CreationDisposition : int
        {
            /// <summary>
            /// Creates a new file. The function fails if a specified file exists.
            /// </summary>
            CREATE_NEW = 1,
            /// <summary>
            /// Creates a new file. The function overwrites the file if it exists.
            /// </summary>
            CREATE_ALWAYS = 2,
            /// <summary>
            /// Opens a file. The function fails if the file does not exist. 
            /// </summary>
            OPEN_EXISTING = 3,
            /// <summary>
            /// Opens a file, always. 
            /// If the file does not exist, the function creates the file as if dwCreationDisposition
            ///  were CREATE_NEW.
            /// </summary>
            OPEN_ALWAYS = 4,
            /// <summary>
            /// Opens a file and truncates it so that its size is 0 (zero) bytes. The function fails if the file does not exist.
            /// The calling process must open the file with the GENERIC_WRITE access right.
            /// </summary>
            TRUNCATE_EXISTING = 5
        }

        /// <summary>
        /// Flags and Attributes for CreateFile
        /// </summary>
        public enum FlagsAndAttributes : uint
        {
            /// <summary>
            /// No special attribute.
            /// </summary>
            None = 0x00000000,
            ///<summary>
            /// A file that is read-only. Applications can read the file but cannot write to or delete it.
            ///</summary>
            FILE_ATTRIBUTE_READONLY = 0x00000001,
            ///<summary>
            /// The file is hidden. Do not include it in an ordinary directory listing.
            ///</summary>
            FILE_ATTRIBUTE_HIDDEN = 0x00000002,
            ///<summary>
            /// A file that is part of the operating system or is used exclusively by it.
            ///</summary>
            FILE_ATTRIBUTE_SYSTEM = 0x00000004,
            ///<summary>
            /// A file that should be archived. Applications typically use this attribute to mark files for backup or removal. 
            ///</summary>
            FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
            ///<summary>
            /// A file that does not have other attributes set.
            ///</summary>
            FILE_ATTRIBUTE_NORMAL = 0x00000080,
            ///<summary>
            /// A file that is being used for temporary storage.
            /// Applications should write the data onto alternate storage when they require temporary storage.
            ///</summary>
            FILE_ATTRIBUTE_TEMPORARY = 0x00000100,
            ///<summary>
            /// The data of a file is not immediately available.
            ///</summary>
            FILE_ATTRIBUTE_OFFLINE = 0x00001000,
            ///<summary>
            /// The file or directory is not to be indexed by the content indexing service.
            ///</summary>
            FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000,
            ///<summary>
            /// A file or directory that is encrypted.
            /// For a file, all data streams in the file are encrypted.
            /// For a directory, encryption is the default for all newly created files and subdirectories.
            ///</summary>
            FILE_ATTRIBUTE_ENCRYPTED = 0x00004000,

            ///<summary>
            /// Write operations on the file cannot be buffered locally and must write through to the lower layer.
            ///</summary>
            FILE_FLAG_WRITE_THROUGH = 0x80000000,
            ///<summary>
            /// The file is being opened or created for asynchronous I/O.
            ///</summary>
            FILE_FLAG_OVERLAPPED = 0x40000000,
            ///<summary>
            /// Requires that read and write operations on the file be sector-aligned.
            ///</summary>
            FILE_FLAG_NO_BUFFERING = 0x20000000,
            ///<summary>
            /// File is accessed or will be accessed in a random order.
            ///</summary>
            FILE_FLAG_RANDOM_ACCESS = 0x10000000,
            ///<summary>
            /// File will be accessed or is accessed sequentially from beginning to end.
            ///</summary>
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            ///<summary>
            /// The file is to be deleted immediately after all of its handles are closed,
            /// which includes the specified handle and any other open or duplicated handles.
            ///</summary>
            FILE_FLAG_DELETE_ON_CLOSE = 0x04000000,
            ///<summary>
            /// The file is being opened or created for a backup or restore operation.
            /// The system ensures that the calling process overrides
            /// file security checks when the process has SE_BACKUP_NAME and SE_RESTORE_NAME privileges.
            ///</summary>
            FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
            ///<summary>
            /// Unsupported
            ///</summary>
            FILE_FLAG_POSIX_SEMANTICS = 0x01000000,
            /// <summary>
            /// Obtain a handle to a reparse point.
            /// </summary>
            FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000,
            ///<summary>
            /// This flag is used to open the file in a way that does not recall data from remote storage. 
            /// </summary>
            FILE_FLAG_OPEN_NO_RECALL = 0x00100000,
            /// <summary>
            /// Same value as None. This level and the SECURITY_* values below take effect only
            /// together with SECURITY_SQOS_PRESENT, whose bit 0x00100000 is the value of
            /// FILE_FLAG_OPEN_NO_RECALL above.
            /// </summary>
            SECURITY_ANONYMOUS = 0x00000000,
            ///<summary>
            /// SQOS
            ///</summary>
            SECURITY_IDENTIFICATION = 0x00010000,
            ///<summary>
            /// SQOS
            ///</summary>
            SECURITY_IMPERSONATION = 0x00020000,
            ///<summary>
            /// SQOS
            ///</summary>
            SECURITY_DELEGATION = 0x00030000,
            ///<summary>
            /// SQOS
            ///</summary>
            SECURITY_CONTEXT_TRACKING = 0x00040000,
            ///<summary>
            /// SQOS
            ///</summary>
            SECURITY_EFFECTIVE_ONLY = 0x00080000
        }

        //declarations that areused to connect to a named pipe with CreateFile function
        // READ NAMED PIPES BACK OPERATING SYSTEM DOCUMENTATION SECTION ON HOW TO CONNECT
        //TO EXISTING PIPE

        //connect to a named pipe
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName, 
            DesiredAccess dwDesiredAccess,
            ShareMode dwShareMode,
            IntPtr NoSecurityAttributes,
            CreationDisposition dwCreationDisposition,
            FlagsAndAttributes dwFlagsAndAttributes,
            IntPtr NoTemplateFile
            );

        //creates a named pipe, used on the server side, the client side uses the CreateFile function to connect to the pipe
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateNamedPipe(
            string lpName, // pipe name 
            PipeOpenMode dwOpenMode, // pipe open mode 
            PipeMode dwPipeMode, // pipe-specific modes 
            uint nMaxInstances, // maximum number of instances 
            uint nOutBufferSize, // output buffer size 
            uint nInBufferSize, // input buffer size 
            uint nDefaultTimeOut, // time-out interval 
            IntPtr NoSecurityAttributes // SD 
            );
        //Waits for a client to connect to the pipe, used on the server side
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(
            IntPtr hNamedPipe,
            IntPtr lpOverlapped);

        //Closes a handle to an object (like pipe or file)
        // To close named pipes, both the server and the client(s) must use the Close
        // file otherwise the resources allocated for the pipes
        // will not be returned until the reference count of the
        // non-responding process becomes zerp
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(
            IntPtr hObject);

        //Sets the handle state of the underlying named pipe
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int SetNamedPipeHandleState(
            IntPtr hNamedPipe,
            PipeMode dwPipeMode,
            IntPtr lpMaxCollectionCount,
            IntPtr lpCollectDataTimeout);

        //makes the server change security context to that of the client
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int ImpersonateNamedPipeClient(IntPtr hNamedPipe);

        //reverts the security context to the process itself
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RevertToSelf();

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int GetUserName(StringBuilder lpBuffer,
            int size);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int ConvertStringSidToSid(string StringSid,
            IntPtr Sid);




        #endregion

        #region variables
        /// <summary>
        /// Decides the CreateFile access rights and which of pipeReader and pipeBinaryWriter get
        /// created.
        /// </summary>
        private PipeOpenMode openMode;
        /// <summary>
        /// Owned by pipeFileStream once that stream exists; closing either one releases the
        /// connection.
        /// </summary>
        private SafeFileHandle handlePipe;
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private string pipeName;
        
        private FileStream pipeFileStream;
        private StreamReader pipeReader;
        private StreamWriter pipeBinaryWriter;
        #endregion

        #region Getters and Setters
        /// <summary>
        /// Gets the Safe File Handle to the named pipe
        /// </summary>
        public SafeFileHandle HandlePipe
        {
            get { return handlePipe; }
        }

        /// <summary>
        /// Gets the name of the named pipe
        /// </summary>
        public string PipeName
        {
            get { return pipeName; }
        }

        /// <summary>
        /// Gets the filestream to write the pipe
        /// </summary>
        public FileStream PipeFileStream
        {
            get { return pipeFileStream; }
        }

        /// <summary>
        /// Gets the stream reader for the file stream
        /// </summary>
        public StreamReader PipeReader
        {
            // Null unless the open mode includes PIPE_ACCESS_INBOUND.
            get { return pipeReader; }
        }

        /// <summary>
        /// Gets the stream writer for the file stream
        /// </summary>
        public StreamWriter PipeBinaryWriter
        {
            // Null unless the open mode includes PIPE_ACCESS_OUTBOUND; both write methods need it.
            get { return pipeBinaryWriter; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Connects to the named pipe for writing
        /// </summary>
        /// <param name="pipeName"></param>
        /// <exception cref="NamedPipeException"/>
        public NamedPipeClient(string pipeName) : this(pipeName, PipeOpenMode.PIPE_ACCESS_OUTBOUND)
        {
            // The chained constructor has already connected, or thrown, before this body runs.
            Tracer.LogEntrance(pipeName);
            Tracer.LogExit();
        }

        /// <summary>
        /// Connects to the named pipe with the given open mode
        /// </summary>
        /// <param name="pipeName"></param>
        /// <param name="openMode"></param>
        /// <exception cref="NamedPipeException"/>
       public NamedPipeClient(string pipeName, PipeOpenMode openMode)
        {
            Tracer.LogEntrance(pipeName, openMode);
            this.openMode = openMode;
            // Throws NamedPipeException when no server instance is waiting under this name; no
            // object is returned then.
            ConnectToNamedPipe(pipeName);
            Tracer.LogExit();
        }
        #endregion

        #region Methods
                    
        /// <summary>
        /// Connects to the named pipe
        /// </summary>
        /// <param name="namedPipeName"></param>
        private void ConnectToNamedPipe(string namedPipeName)
        {
            Tracer.LogEntrance(namedPipeName);
            //Pipename must not be empty
            pipeName = namedPipeName;
            // This prefix reaches only the local machine. Callers pass the bare pipe name; a full
            // \\server\pipe\ path would end up nested inside the prefix.
            pipeName = @"\\.\pipe\" + pipeName;

            // The access rights must agree with the server's open mode. A client that writes needs
            // a server created with PIPE_ACCESS_INBOUND or PIPE_ACCESS_DUPLEX, and a client that
            // reads needs PIPE_ACCESS_OUTBOUND or PIPE_ACCESS_DUPLEX; otherwise CreateFile fails.
            // PIPE_ACCESS_DUPLEX sets both bits, so it asks for read and write.
            DesiredAccess desiredAccess = DesiredAccess.QueryDeviceOnly;
            // If openMode has neither direction bit, fileAccess stays 0 and the FileStream
            // constructor below throws ArgumentOutOfRangeException after the pipe is already open.
            System.IO.FileAccess fileAccess = 0;
            //Only add desired access when feature is turned on.
            if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
            {
                desiredAccess = desiredAccess | DesiredAccess.GENERIC_WRITE;
                fileAccess = fileAccess | System.IO.FileAccess.Write;
            }
            if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
            {
                desiredAccess = desiredAccess | DesiredAccess.GENERIC_READ;
                fileAccess = fileAccess | System.IO.FileAccess.Read;
            }

            // Pipes must be opened with OPEN_EXISTING. This connects to a server instance that is
            // already waiting and fails at once if none is free; there is no wait or retry. No
            // SQOS flags are passed, so the server may impersonate this client at the default
            // level.
            this.handlePipe = CreateFile(
                pipeName,
                desiredAccess,
                ShareMode.NotShared,
                new IntPtr(0),
                CreationDisposition.OPEN_EXISTING,
                FlagsAndAttributes.None,
                new IntPtr(0));

            //If an error occured during the connect to the named pipe
            if (handlePipe.IsInvalid)
            {
                // Read straight after CreateFile, before another interop call with SetLastError
                // can replace the stored code. The code goes into the exception text: for example,
                // 2 when no pipe of that name exists and 231 when every instance is busy.
                int err = Marshal.GetLastWin32Error();
                NamedPipeException ex = new NamedPipeException(
                    "An error occured when connecting to the the pipe '" + pipeName +
                    "', the error code is " + 
                    err);

                Tracer.LogExit(ex);
                throw ex;
            }
            if (Tracer.Enabled)
                Tracer.Log("Named Pipe connected, handle is: '" + handlePipe + "'");

            //specify the method to access the data on the pipe
            pipeFileStream = new FileStream(handlePipe,fileAccess, 500);

            if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
            {
                // UTF-16 little-endian without a byte order mark, the same byte order the server's
                // reader uses. Changing the encoding on one side only garbles every message.
                pipeBinaryWriter = new StreamWriter(pipeFileStream, new UnicodeEncoding(false, false));
            }
            if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
            {
                // The server writes with Encoding.Unicode, which sends a byte order mark before
                // its first text. This constructor keeps byte order mark detection on, so the mark
                // is consumed rather than returned as the first character of the first line.
                pipeReader = new StreamReader(pipeFileStream, new UnicodeEncoding(false, false));
            }
            if (Tracer.Enabled)
                Tracer.Log("Binary Writer for Named Pipe connected is created");
            Tracer.LogExit();
        }

        /// <summary>
        /// Writes a message to the pipe
        /// </summary>
        /// <param name="message"></param>
        public void WriteToPipe(string message)
        {
            // Nothing marks the end of this text, so a server blocked in ReadLine keeps waiting
            // until a later write brings a line end or the pipe closes. pipeBinaryWriter is null,
            // and this throws NullReferenceException, when the pipe was not opened for writing.
            pipeBinaryWriter.Write(message);
            // Pushes the text through the writer and the FileStream buffer into the pipe. Without
            // it the server may not see the message until the pipe is closed.
            pipeBinaryWriter.Flush();
        }
        /// <summary>
        /// Writes a message to the pipe with a linefeed
        /// </summary>
        /// <param name="message"></param>
        public void WriteToPipeWithLineFeed(string message)
        {
            // The server's ReadLine ends a message at this '\n'. A message that itself contains
            // '\n', '\r' or "\r\n" arrives there as several lines.
            pipeBinaryWriter.Write(message + '\n');
            pipeBinaryWriter.Flush();
        }

        /// <summary>
        /// Closed the pipe
        /// </summary>
        public void ClosePipe()
        {
            // Reader and writer wrap the same pipeFileStream, so closing either one closes that
            // stream too; the writer goes first, as it flushes into the stream while closing.
            if (pipeBinaryWriter != null)
                pipeBinaryWriter.Close();
            if (pipeReader != null)
                pipeReader.Close();
            // Closing the stream also closes the pipe handle and ends the connection. Once the
            // server has read the remaining lines, its next ReadLine returns null.
            pipeFileStream.Close();
            handlePipe.Close();
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Checks if a pipe exists
        /// </summary>
        /// <param name="pipeName">Name of the pipe</param>
        /// <returns></returns>
        public static bool PipeExists(string pipeName)
        {
            // Same local-only prefix as in ConnectToNamedPipe, so pass the bare name.
            pipeName = @"\\.\pipe\" + pipeName;

            SafeFileHandle fileHandle = CreateFile(
                pipeName,
                NamedPipeClient.DesiredAccess.QueryDeviceOnly,
                NamedPipeClient.ShareMode.NotShared,
                new IntPtr(0),
                NamedPipeClient.CreationDisposition.OPEN_EXISTING,
                NamedPipeClient.FlagsAndAttributes.None,
                new IntPtr(0));

            // Any failure to open counts as absent, so a pipe whose instances are all busy also
            // gives false. The handle is closed right away, so a true result does not keep a
            // connection open.
            if (!fileHandle.IsInvalid)
            {
                fileHandle.Close();
                return true;
            }
            return false;
        }
		#endregion

        #region IDisposable Members

        /// <summary>
        /// Closes the pipe
        /// </summary>
        public void Dispose()
        {
            ClosePipe();
        }
        #endregion
    }
}
