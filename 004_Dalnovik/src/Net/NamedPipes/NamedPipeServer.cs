using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using Dalnovik.Diagnostics;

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
    public class NamedPipeServer : IDisposable
    {
        #region DLL imports
        //declares that are used by the kernel32.dll to create named pipes

        //Pipe server modes
        public enum PipeOpenMode : uint
        {
            /// <summary>
            /// Direction as seen from the server: INBOUND carries data from client to server,
            /// OUTBOUND from server to client, DUPLEX both ways. A NamedPipeClient has to open with
            /// the opposite direction, or with duplex.
            /// </summary>
            PIPE_ACCESS_INBOUND = 0x00000001,
            PIPE_ACCESS_OUTBOUND = 0x00000002,
            PIPE_ACCESS_DUPLEX = 0x00000003
        }
        public enum PipeEndFlags : uint
        {
            PIPE_CLIENT_END = 0x00000000,
            PIPE_SERVER_END = 0x00000001,
        }
        public enum PipeMode : uint
        {
            PIPE_TYPE_READ_BYTE_WRITE_BYTE = 0x00000000,
            /// <summary>
            /// The value is PIPE_TYPE_MESSAGE combined with the byte read mode, which is 0.
            /// </summary>
            PIPE_TYPE_READ_BYTE_WRITE_MESSAGE = 0x00000004,
            PIPE_TYPE_READ_MESSAGE_WRITE_BYTE = 0x00000002,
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
            ///Prevents the file from being shared.
            ///</summary>
            NotShared = 0x00000000,
            ///<summary>
            ///Other open operations can be performed on the file for read access.
            ///</summary>
            FILE_SHARE_READ = 0x00000001,
            ///<summary>
            ///Other open operations can be performed on the file for write access.
            ///</summary>
            FILE_SHARE_WRITE = 0x00000002,
            ///<summary>
            ///Other open operations can be performed on the file for delete access.
            ///</summary>
            FILE_SHARE_DELETE = 0x00000004,
        }

        /// <summary>
        ///Access Rights for CreateFile 
        /// </summary>
        public enum DesiredAccess : uint
        {
            /// <summary>
            /// Specifies an access mask that grants no access. Access mask values are composed from
            /// both standard and object-specific access rights.
            /// </summary>
            QueryDeviceOnly = 0x00000000,
            ///<summary>
            ///Grants read access to the file. Combine with GENERIC_WRITE for read-write access.
            ///</summary>
            GENERIC_READ = 0x80000000,
            ///<summary>
            ///Grants write access to the file. Combine with GENERIC_READ for read-write access.
            ///</summary>
            GENERIC_WRITE = 0x40000000,
            ///<summary>
            ///Execute access.
            ///</summary>
            GENERIC_EXECUTE = 0x20000000,
            ///<summary>
            ///Grants all possible access rights.
            ///</summary>
            GENERIC_ALL = 0x10000000,
            ///<summary>
            ///Grants delete access.
            ///</summary>
            DELETE = 0x00010000,
            ///<summary>
            ///Grants read access to the security descriptor and owner.
            ///</summary>
            READ_CONTROL = 0x00020000,
    
            ///<summary>
            ///Grants write access to the discretionary access control list.
            ///</summary>
            WRITE_DAC = 0x00040000,
            ///<summary>
            ///Grants write access to owner.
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
            MAXIMUM_ALLOWED  = 0x02000000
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
        /// Flas and Attributes for the pipe client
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
            /// A file that is being used for temporary storage. File systems avoid writing data back to mass storage if sufficient cache memory is available, because typically, an application deletes a temporary file after the handle is closed. In that scenario, the system can entirely avoid writing the data. Otherwise, the data is written after the handle is closed.
            ///</summary>
            FILE_ATTRIBUTE_TEMPORARY = 0x00000100,
            ///<summary>
            /// The data of a file is not available immediately. This attribute indicates that the file data is physically moved to offline storage. This attribute is used by Remote Storage, the hierarchical storage management software. Applications should not arbitrarily change this attribute.
            ///</summary>
            FILE_ATTRIBUTE_OFFLINE = 0x00001000,
            ///<summary>
            /// The file or directory is not to be indexed by the content indexing service.
            ///</summary>
            FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000,
            ///<summary>
            /// A file or directory that is encrypted. For a file, this means that all data streams in the file are encrypted. For a directory, this means that encryption is the default for newly created files and subdirectories. For more information, see File Encryption.
            ///This flag has no effect if FILE_ATTRIBUTE_SYSTEM is also specified.
            ///This flag is not supported on Home, Home Premium, Starter, or ARM editions of Windows.
            ///</summary>
            FILE_ATTRIBUTE_ENCRYPTED = 0x00004000,

            ///<summary>
            /// Write operations will not go through any intermediate cache, they will go directly to disk.
            ///</summary>
            FILE_FLAG_WRITE_THROUGH = 0x80000000,
            ///<summary>
            /// The file or device is being opened or created for asynchronous I/O.
            /// When subsequent I/O operations are completed on this handle, the event specified in the OVERLAPPED structure will be set to the signaled state.
            /// If this flag is specified, the file can be used for simultaneous read and write operations.
            /// If this flag is not specified, then I/O operations are serialized, even if the calls to the read and write functions specify an OVERLAPPED structure.
            ///</summary>
            FILE_FLAG_OVERLAPPED = 0x40000000,
            ///<summary>
            /// The file or device is being opened with no system caching for data reads and writes.
            /// This flag does not affect hard disk caching or memory mapped files.
            /// There are strict requirements for successfully working with files opened with CreateFile using the FILE_FLAG_NO_BUFFERING flag. 
            ///</summary>
            FILE_FLAG_NO_BUFFERING = 0x20000000,
            ///<summary>
            /// Access will occur according to random, instead of sequential, order. This may allow the system to cache the file more effectively when it's read again in the future
            ///</summary>
            FILE_FLAG_RANDOM_ACCESS = 0x10000000,
            ///<summary>
            /// Access is intended to be sequential from beginning to end. The system can use this as a hint to optimize file caching.
            /// This flag should not be used if read-behind (that is, reverse scans) will be used.
            /// This flag has no effect if the file system does not support cached I/O and FILE_FLAG_NO_BUFFERING.
            ///</summary>
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            ///<summary>
            /// Delete the file when the last handle to it is closed.
            /// This does not affect other handles opened with share modes that allow this file to be opened for delete (that is, with the FILE_SHARE_DELETE flag set).
            ///</summary>
            FILE_FLAG_DELETE_ON_CLOSE = 0x04000000,
            ///<summary>
            /// Indicates that the file is being opened or created for a backup or restore operation.
            /// You must use this flag to get a handle to a directory.
            ///</summary>
            FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
            ///<summary>
            /// The file is being opened with a POSIX connotation, meaning that it's case sensitive and has deletion semantics that permit opening a file as delete-only, and handling the resulting delete before a close had taken place.
            /// NOTE: This flag is unsupported.
            ///</summary>
            FILE_FLAG_POSIX_SEMANTICS = 0x01000000,

            FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000,
            FILE_FLAG_OPEN_NO_RECALL = 0x00100000,
            /// <summary>
            /// Same value as None. The SECURITY_* levels below apply only together with
            /// SECURITY_SQOS_PRESENT, whose bit 0x00100000 is the value of FILE_FLAG_OPEN_NO_RECALL
            /// above.
            /// </summary>
            SECURITY_ANONYMOUS = 0x00000000,
            ///<summary>
            /// The file is to be opened for quality of service information only. (See Security Quality of Service.)
            ///</summary>
            SECURITY_IDENTIFICATION = 0x00010000,
            ///<summary>
            /// The server may impersonate the client's security context on the local system.
            ///</summary>
            SECURITY_IMPERSONATION = 0x00020000,
            ///<summary>
            /// This is a special flag to allow the named pipe server to impersonate clients for a remote file system.
            /// To allow the remote file system to impersonate the client, the named pipe server opens the file with Impersonation level.
            /// This allows the remote file system to open files on the named pipe server on behalf of the client according to the client's impersonation.
            /// It never grants the client anything they would not have otherwise had.
            ///</summary>
            SECURITY_DELEGATION = 0x00030000,
            ///<summary>
            /// The file is being opened with whatever context information the caller has in the current execution environment. If this context information is required, and it is not available, an error is returned.
            ///</summary>
            SECURITY_CONTEXT_TRACKING = 0x00040000,
            ///<summary>
            /// Only the enabled aspects of the client's security context are available to
            /// the server.If you do not specify this flag, all aspects of the client's security context are available.
            /// This flag allows the client to limit the groups and privileges the server can use while impersonating the client.
            ///</summary>
            SECURITY_EFFECTIVE_ONLY = 0x00080000
        }

        //declarations that areused to connect to a named pipe with CreateFile function
        // READ NAMED PIPES BACK OPERATING SYSTEM DOCUMENTATION SECTION ON HOW TO CONNECT
        //TO EXISTING PIPE

        //connect to a named pipe
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(
            string lpFileName, 
            DesiredAccess dwDesiredAccess,
            ShareMode dwShareMode,
            IntPtr NoSecurityAttributes,
            CreationDisposition dwCreationDisposition,
            FlagsAndAttributes dwFlagsAndAttributes,
            IntPtr NoTemplateFile
            );

        //creates a named pipe, used on the server side, the client side uses the CreateFile function to connect to the pipe
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(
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
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ConnectNamedPipe(
            SafeFileHandle hNamedPipe,
            IntPtr lpOverlapped);

        /// <summary>
        /// Ends the client's connection at once and discards data the client has not read yet.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DisconnectNamedPipe(SafeFileHandle hNamedPipe);

        /// <summary>
        /// On a pipe this waits until the client has read everything written, so it can block for
        /// as long as the client does not read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FlushFileBuffers(SafeFileHandle hFile);

        //Sets the handle state of the underlying named pipe
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SetNamedPipeHandleState(
            SafeFileHandle hNamedPipe,
            PipeMode dwPipeMode,
            IntPtr lpMaxCollectionCount,
            IntPtr lpCollectDataTimeout);

        //makes the server change security context to that of the client
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ImpersonateNamedPipeClient(
            SafeFileHandle hNamedPipe);

        //reverts the security context to the process itself
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RevertToSelf();

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetUserName(StringBuilder lpBuffer,
            int size);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ConvertStringSidToSid(string StringSid,
            IntPtr Sid);




        #endregion

        #region variables
        /// <summary>
        /// Fixed at construction. It decides the pipe's direction, the stream access and which of
        /// the reader and writer exist.
        /// </summary>
        private PipeOpenMode openMode;
        private SafeFileHandle handlePipe;
        private static System.Diagnostics.TraceSwitch caltaFenDebugLevel = new System.Diagnostics.TraceSwitch("CaltaFenDebugLevel", "Sets the debug level for Special Operations");
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Holds the full path with the \\.\pipe\ prefix, not the name passed in.
        /// </summary>
        private string pipeName;
        private FileStream pipeFileStream;
        private StreamReader pipeStreamReader;
        private StreamWriter pipeStreamWriter;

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
            // Null until WaitForClientToConnect has run.
            get { return pipeFileStream; }
        }

        /// <summary>
        /// Gets the stream reader for the file stream
        /// </summary>
        public StreamReader PipeStreamReader
        {
            // Null until WaitForClientToConnect has run, and stays null unless the open mode
            // includes PIPE_ACCESS_INBOUND.
            get { return pipeStreamReader; }
        }

        /// <summary>
        /// Gets the stream writer for the file stream
        /// </summary>
        public StreamWriter PipeStreamWriter
        {
            // Null until WaitForClientToConnect has run, and stays null unless the open mode
            // includes PIPE_ACCESS_OUTBOUND.
            get { return pipeStreamWriter; }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new Namedpipe for reading. 
        /// </summary>
        /// <param name="namedPipeName"></param>
        public NamedPipeServer(string namedPipeName)
            : this(namedPipeName, PipeOpenMode.PIPE_ACCESS_INBOUND)
        {
            // The chained constructor has already created the pipe, or thrown, before this body
            // runs.
            Tracer.LogEntrance(namedPipeName);
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates a new Namedpipe with the given open mode.
        /// </summary>
        /// <param name="namedPipeName"></param>
        /// <param name="openMode"></param>
        public NamedPipeServer(string namedPipeName, PipeOpenMode openMode)
        {
            Tracer.LogEntrance(namedPipeName, openMode);
            this.openMode = openMode;
            // Both buffers are 2048000 bytes, room for 1,024,000 UTF-16 characters; the system
            // treats the sizes as advisory. The 10000 ms timeout is the default wait for clients
            // that call WaitNamedPipe with the default setting; it does not limit
            // WaitForClientToConnect.
            CreateNamedPipeServerEnd(namedPipeName,2048000,10000);
            Tracer.LogExit();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates the server end of the named pipe
        /// </summary>
        /// <param name="namedPipeName">Name of the pipe</param>
        /// <param name="bufferSize"></param>
        /// <param name="defaultTimeOut"></param>
        private void CreateNamedPipeServerEnd(string namedPipeName, uint bufferSize, uint defaultTimeOut)
        {
            Tracer.LogEntrance(namedPipeName, bufferSize, defaultTimeOut);

            //Pipename must not be empty
            pipeName = @"\\.\pipe\" + namedPipeName;
            if (Tracer.Enabled)
                Tracer.Log("The full Pipe name is " + pipeName);

            try
            {
                //Creates a named pipe to communicate on
                if (Tracer.Enabled)
                    Tracer.Log("Creating the Named Pipe");

                // Message type with byte read mode. Each flush from the writer becomes a pipe
                // message, but the reader sees one byte stream, so line ends, not message
                // boundaries, separate the texts. Without PIPE_NOWAIT or FILE_FLAG_OVERLAPPED
                // every call on this handle blocks. The instance limit of 255 lets further
                // NamedPipeServer objects be created under the same name, each serving one client.
                this.handlePipe = CreateNamedPipe(
                    pipeName,
                    this.openMode,
                    PipeMode.PIPE_TYPE_READ_BYTE_WRITE_MESSAGE,
                    PIPE_UNLIMITED_INSTANCES,
                    bufferSize,
                    bufferSize,
                    defaultTimeOut,
                    new IntPtr(0));
                
                //If an error occured during the creation of the named pipe
                if (handlePipe.IsInvalid)
                {
                    // Read right after CreateNamedPipe, before another interop call with
                    // SetLastError can replace the stored code.
                    int err = Marshal.GetLastWin32Error();
                    NamedPipeException ex = new NamedPipeException(
                        "An error occured when creating the pipe '" + pipeName +
                        "', the error code is " +
                        err);
                    Tracer.LogExit(ex);
                    throw ex;
                }
                if (Tracer.Enabled)
                    Tracer.Log("Named Pipe created, handle is: '" + handlePipe + "'");
            }
            catch (Exception ex)
            {
                handlePipe.Close();
                Tracer.LogExit(ex);
                throw ex;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Waits for client to connect
        /// </summary>
        public void WaitForClientToConnect()
        {
            Tracer.LogEntrance();
            //The function waits for a client to connect to the pipe
            int clientConnected = ConnectNamedPipe(handlePipe, IntPtr.Zero);
            // The handle is not overlapped, so ConnectNamedPipe blocks until a client opens the
            // pipe. Zero means failure, and the reason is in the last Win32 error.
            if (clientConnected == 0)
            {
                int err = Marshal.GetLastWin32Error();
                // 535 is ERROR_PIPE_CONNECTED: the client opened the pipe between CreateNamedPipe
                // and this call. The connection is then already complete and usable, so it is not
                // treated as an error.
                if (err != 535)
                {
                    Win32Exception ex = new Win32Exception(
                        err,
                        "An error occured when connecting to the pipe '" + pipeName + "', the errorcode is " + err);
                    Tracer.LogExit(ex);
                    throw ex;
                }
                
                if (Tracer.Enabled)
                    Tracer.Log("A client is already waiting for the pipe on the client side.");
            }

            try
            {
                // Must stay within the server's open mode, because the stream's access cannot
                // exceed what the handle was created with.
                System.IO.FileAccess fileAccess = (FileAccess)0;
                if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
                {
                    fileAccess = fileAccess | System.IO.FileAccess.Read;
                }
                if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
                {
                    fileAccess = fileAccess | System.IO.FileAccess.Write;
                }

                // From here the FileStream owns handlePipe, and disposing the stream also closes
                // the pipe handle.
                if (Tracer.Enabled)
                    Tracer.Log("Creating the Pipe Filestream");
                //specify the method to access the data on the pipe
                pipeFileStream = new FileStream(handlePipe, fileAccess);
                if (Tracer.Enabled)
                    Tracer.Log("Creating the Stream Reader");
                if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
                {
                    // UTF-16 little-endian, matching the client's writer, which sends no byte
                    // order mark. Byte order mark detection stays on with this constructor.
                    pipeStreamReader = new StreamReader(pipeFileStream, System.Text.Encoding.Unicode);

                    if (Tracer.Enabled)
                        Tracer.Log("Created the Stream Reader");
                }
                if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
                {
                    // Encoding.Unicode writes a byte order mark before the first text it flushes,
                    // and the client's reader detects and drops it. A reader that does not detect
                    // marks gets these two extra bytes at the start.
                    pipeStreamWriter = new StreamWriter(pipeFileStream, System.Text.Encoding.Unicode);
                    if (Tracer.Enabled)
                        Tracer.Log("Created the Stream Writer");

                }
            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Reads a message from the pipe
        /// </summary>
        /// <returns></returns>
        public string ReadMessageFromPipe()
        {
            // Blocks until a line end arrives; the line end is not part of the result. Returns
            // null at end of stream, which is how a client that closed its end shows up, so
            // callers must check for null. Throws NullReferenceException if the pipe was not
            // opened for reading or no client has connected yet.
            string line = pipeStreamReader.ReadLine();
            return line;
        }

        /// <summary>
        /// Writes a message to the pipe
        /// </summary>
        /// <param name="message"></param>
        public void WriteToPipe(string message)
        {
            // Flushes after every write so the client's reader sees the text at once; the first
            // flush also carries the byte order mark. pipeStreamWriter is null when the pipe was
            // not opened for writing or no client has connected.
            pipeStreamWriter.Write(message);
            pipeStreamWriter.Flush();
        }

        /// <summary>
        /// Writes a message to the pipe with a linefeed
        /// </summary>
        /// <param name="message"></param>
        public void WriteToPipeWithLineFeed(string message)
        {
            // The client's ReadLine ends a message at this '\n'. Line breaks inside the message
            // split it into several lines.
            pipeStreamWriter.Write(message + '\n');
            pipeStreamWriter.Flush();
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

        #region named pipes methods

        /// <summary>
        /// Closes the pipe
        /// </summary>
        public void ClosePipe()
        {
            // The streams own handlePipe and close it, so flush and disconnect while it is open.
            if (!handlePipe.IsInvalid && !handlePipe.IsClosed)
            {
                if (pipeStreamWriter != null)
                    pipeStreamWriter.Flush();
                FlushFileBuffers(handlePipe);
                DisconnectNamedPipe(handlePipe);
            }
            //If the connection to the pipe exists
            if (pipeStreamWriter != null)
            {
                pipeStreamWriter.Close();
                // Set to null so a later ClosePipe or Dispose skips what is already closed.
                pipeStreamWriter = null;
            }
            // Reader and writer share pipeFileStream, and the first Close also closes that stream.
            if (pipeStreamReader != null)
            {
                pipeStreamReader.Close();
                pipeStreamReader = null;
            }
            if (pipeFileStream != null)
            {
                pipeFileStream.Close();
                pipeFileStream = null;
            }
            if (!handlePipe.IsInvalid)
            {
                handlePipe.Close();
            }

        }

        /// <summary>
        /// Impersonates the access rights of the client connected to the named pipe
        /// </summary>
        public void ImpersonateSecurityOfPipeClient()
        {
            Tracer.LogEntrance();
            // Applies only to the calling thread, and lasts until RevertSecurityContextToSelf runs
            // on that same thread. The level the server gets is bounded by the SQOS flags the
            // client passed to CreateFile; NamedPipeClient passes none.
            int impersonate = ImpersonateNamedPipeClient(handlePipe);
            if (Tracer.Enabled)
                Tracer.Log("Result from ImpersonateNamedPipeClient is {0}", impersonate.ToString());
            // Zero means failure, and the thread keeps its own identity.
            if (impersonate == 0)
            {
                int err = Marshal.GetLastWin32Error();
                NamedPipeException ex = new NamedPipeException("An error occured when impersonating the client pipe, the errorcode is " + err);
                Tracer.LogExit(ex);
                throw ex;
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// reverts the access rights to the rights of the proces running
        /// </summary>
        /// <exception cref="NamedPipeException"/>
        public void RevertSecurityContextToSelf()
        {
            // Ends impersonation for the calling thread only, so call it on the thread that
            // impersonated.
            int revert = RevertToSelf();
            if (revert == 0)
            {
                int err = Marshal.GetLastWin32Error();
                NamedPipeException ex =
                    new NamedPipeException(
                        "An error occured when connecting to the pipe, the errorcode is " + err);
                Tracer.LogExit(ex);
                throw ex;
            }
        }

        #endregion
    }
}
