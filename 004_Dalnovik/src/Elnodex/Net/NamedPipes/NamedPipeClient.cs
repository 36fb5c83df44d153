/*
 * Connects to an existing local named pipe as its client and exposes a text reader and writer over
 * it. The constructor does all the work: ConnectToNamedPipe prefixes the name with the local pipe
 * namespace, opens it with CreateFile using access rights derived from the open mode, and wraps
 * the handle in one FileStream. That stream is shared by a UTF-16 writer and reader, each created
 * only for the direction requested. The write methods push strings through the writer and flush at
 * once, and ClosePipe or Dispose releases the wrappers, stream and handle. PipeExists is a
 * standalone probe that opens the pipe and closes it again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;

namespace Elnodex.Net.NamedPipes
{
    public class NamedPipeClient : IDisposable
    {
        public const int PIPE_UNLIMITED_INSTANCES = 255;

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Win32 access-mask bits passed to CreateFile; the connect path ORs GENERIC_READ and
        /// GENERIC_WRITE onto QueryDeviceOnly (zero) according to openMode.
        /// </summary>
        public enum DesiredAccess : uint
        {
            QueryDeviceOnly = 0x00000, // Special access mode for device enumeration without data access.
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000,
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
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

        public enum ShareMode
        {
            NotShared = 0x0,
            FILE_SHARE_READ = 0x00000001,
            FILE_SHARE_WRITE = 0x00000002,
            FILE_SHARE_DELETE = 0x00000004
        }

        /// <summary>
        /// Only OPEN_EXISTING is used here, so opening fails unless a server has already created
        /// the pipe.
        /// </summary>
        public enum CreationDisposition
        {
            CREATE_NEW = 1,
            CREATE_ALWAYS = 2,
            OPEN_EXISTING = 3,
            OPEN_ALWAYS = 4,
            TRUNCATE_EXISTING = 5
        }

        public enum FlagsAndAttributes : uint
        {
            None = 0x00000000,
            FILE_ATTRIBUTE_READONLY = 0x00000001,
            FILE_ATTRIBUTE_HIDDEN = 0x00000002,
            FILE_ATTRIBUTE_SYSTEM = 0x00000004,
            FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
            FILE_ATTRIBUTE_NORMAL = 0x00000080,
            FILE_ATTRIBUTE_TEMPORARY = 0x00000100,
            FILE_ATTRIBUTE_OFFLINE = 0x00001000,
            FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000,
            FILE_ATTRIBUTE_ENCRYPTED = 0x00004000,
            FILE_FLAG_WRITE_THROUGH = 0x80000000,
            FILE_FLAG_OVERLAPPED = 0x40000000,
            FILE_FLAG_NO_BUFFERING = 0x20000000,
            FILE_FLAG_RANDOM_ACCESS = 0x10000000,
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            FILE_FLAG_DELETE_ON_CLOSE = 0x04000000,
            FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
            FILE_FLAG_POSIX_SEMANTICS = 0x01000000,
            FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000,
            FILE_FLAG_OPEN_NO_RECALL = 0x00100000,
            SECURITY_ANONYMOUS = 0x00000000,
            SECURITY_IDENTIFICATION = 0x00010000,
            SECURITY_IMPERSONATION = 0x00020000,
            SECURITY_DELEGATION = 0x00030000,
            SECURITY_CONTEXT_TRACKING = 0x00040000,
            SECURITY_EFFECTIVE_ONLY = 0x00080000
        }

        public enum PipeEndFlags : uint
        {
            PIPE_CLIENT_END = 0x0,
            PIPE_SERVER_END = 0x1
        }

        /// <summary>
        /// Values follow the Win32 pipe-mode bits: 0x4 makes a message-type pipe and 0x2 selects
        /// message read mode, so 0x6 sets both.
        /// </summary>
        public enum PipeMode : uint
        {
            PIPE_TYPE_READ_BYTE_WRITE_BYTE = 0x0,
            PIPE_TYPE_READ_BYTE_WRITE_MESSAGE = 0x4,
            PIPE_TYPE_READ_MESSAGE_WRITE_BYTE = 0x2,
            PIPE_TYPE_READ_MESSAGE_WRITE_MESSAGE = 0x6
        }

        /// <summary>
        /// Bit flags: DUPLEX (0x3) is INBOUND (0x1) | OUTBOUND (0x2), so the bitwise tests in the
        /// connect path treat a duplex pipe as both readable and writable.
        /// </summary>
        [Flags]
        public enum PipeOpenMode : uint
        {
            PIPE_ACCESS_INBOUND = 0x1,
            PIPE_ACCESS_OUTBOUND = 0x2,
            PIPE_ACCESS_DUPLEX = 0x3
        }

        /// <summary>
        /// Set once in the constructor; decides the CreateFile access rights and which of the
        /// reader and writer get created.
        /// </summary>
        private readonly PipeOpenMode openMode;


        /// <summary>
        /// Handle returned by CreateFile; the FileStream below wraps this same handle, so both
        /// refer to one pipe connection.
        /// </summary>
        private SafeFileHandle handlePipe;


        /// <summary>
        /// Created only when openMode has the outbound bit and null otherwise, so the write methods
        /// need an outbound or duplex mode.
        /// </summary>
        private StreamWriter pipeBinaryWriter;


        private FileStream pipeFileStream;


        /// <summary>
        /// Once connected, holds the full path including the local pipe prefix, not the bare name
        /// passed to the constructor.
        /// </summary>
        private string pipeName;


        /// <summary>
        /// Created only for inbound or duplex modes; null otherwise.
        /// </summary>
        private StreamReader pipeReader;

        /// <summary>
        /// No CharSet is given, so default ANSI marshalling applies and the call binds to
        /// CreateFileA; the SafeFileHandle result reports the -1 failure value through IsInvalid.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, DesiredAccess dwDesiredAccess,
            ShareMode dwShareMode, IntPtr NoSecurityAttributes, CreationDisposition dwCreationDisposition,
            FlagsAndAttributes dwFlagsAndAttributes, IntPtr NoTemplateFile);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateNamedPipe(
            string lpName,
            PipeOpenMode dwOpenMode,
            PipeMode dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            IntPtr NoSecurityAttributes);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(IntPtr hNamedPipe, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int SetNamedPipeHandleState(IntPtr hNamedPipe, PipeMode dwPipeMode,
            IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int ImpersonateNamedPipeClient(IntPtr hNamedPipe);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RevertToSelf();

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int GetUserName(StringBuilder lpBuffer, int size);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int ConvertStringSidToSid(string StringSid, IntPtr Sid);

        /// <summary>
        /// Defaults to write-only: the client sends, and the server, whose own default is inbound,
        /// receives.
        /// </summary>
        public NamedPipeClient(string pipeName) : this(pipeName, PipeOpenMode.PIPE_ACCESS_OUTBOUND)
        {
            Tracer.LogEntrance(pipeName);
            Tracer.LogExit();
        }

        /// <summary>
        /// Connects during construction, so a constructed instance has an open handle and stream;
        /// on failure NamedPipeException propagates and no object is returned.
        /// </summary>
        public NamedPipeClient(string pipeName, PipeOpenMode openMode)
        {
            Tracer.LogEntrance(pipeName, openMode);
            this.openMode = openMode;
            ConnectToNamedPipe(pipeName);
            Tracer.LogExit();
        }

        public SafeFileHandle HandlePipe
        {
            get { return handlePipe; }
        }

        public string PipeName
        {
            get { return pipeName; }
        }

        public FileStream PipeFileStream
        {
            get { return pipeFileStream; }
        }

        public StreamReader PipeReader
        {
            get { return pipeReader; }
        }

        public StreamWriter PipeBinaryWriter
        {
            get { return pipeBinaryWriter; }
        }


        public void Dispose()
        {
            ClosePipe();
        }

        private void ConnectToNamedPipe(string namedPipeName)
        {
            Tracer.LogEntrance(namedPipeName);
            // The next line reads PipeName, which returns the value just stored, so the field ends
            // as the prefixed path, e.g. "log" becomes \\.\pipe\log.
            pipeName = namedPipeName;
            pipeName = @"\\.\pipe\" + PipeName;

            // Starts from zero rights and adds one per direction; e.g. PIPE_ACCESS_DUPLEX yields
            // GENERIC_READ | GENERIC_WRITE (0xC0000000) and FileAccess.ReadWrite.
            DesiredAccess desiredAccess = DesiredAccess.QueryDeviceOnly;
            FileAccess fileAccessAsFileStream = 0;
            if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
            {
                desiredAccess |= DesiredAccess.GENERIC_WRITE;
                fileAccessAsFileStream |= FileAccess.Write;
            }
            if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
            {
                desiredAccess |= DesiredAccess.GENERIC_READ;
                fileAccessAsFileStream |= FileAccess.Read;
            }

            // Opens the client end of an existing pipe; when no server has created the name or no
            // instance is free, this shows up as an invalid handle, not an exception.
            handlePipe = CreateFile(pipeName, desiredAccess, ShareMode.NotShared,
                IntPtr.Zero, CreationDisposition.OPEN_EXISTING, FlagsAndAttributes.None, IntPtr.Zero);

            if (handlePipe.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                var ee = new NamedPipeException();
                Tracer.LogExit(ee);
                throw ee;
            }

            if (Tracer.Enabled)
            {
                Tracer.Log("Named Pipe connected, handle is: '" + handlePipe + "'");
            }

            // One FileStream with a 500-byte buffer is shared by the writer and reader; its access
            // mirrors the rights requested from CreateFile above.
            pipeFileStream = new FileStream(handlePipe, fileAccessAsFileStream, 500);
            if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
            {
                // UTF-16 little-endian without a byte order mark, matching the Encoding.Unicode
                // reader on the server end.
                pipeBinaryWriter = new StreamWriter(pipeFileStream, new UnicodeEncoding(false, false));
            }
            if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
            {
                pipeReader = new StreamReader(pipeFileStream, new UnicodeEncoding(false, false));
            }

            if (Tracer.Enabled)
            {
                Tracer.Log("Binary Writer for Named Pipe connected is created");
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Flushing after each write pushes the text through the writer and the FileStream buffer
        /// to the pipe at once, so the reader sees it before any Close.
        /// </summary>
        public void WriteToPipe(string message)
        {
            pipeBinaryWriter.Write(message);
            pipeBinaryWriter.Flush();
        }

        /// <summary>
        /// Appends "\n" so a reader using ReadLine, such as the server's ReadMessageFromPipe,
        /// returns the message as one line.
        /// </summary>
        public void WriteToPipeWithLineFeed(string message)
        {
            pipeBinaryWriter.Write(message + "\n");
            pipeBinaryWriter.Flush();
        }

        /// <summary>
        /// Closes the stream wrappers before the FileStream and the handle, the writer first, as it
        /// flushes into the stream while closing; calling it twice also closes the stream and
        /// handle again.
        /// </summary>
        public void ClosePipe()
        {
            if (pipeBinaryWriter != null) pipeBinaryWriter.Close();
            if (pipeReader != null) pipeReader.Close();
            pipeFileStream.Close();
            handlePipe.Close();
        }

        /// <summary>
        /// Probes with zero access rights and closes the handle right away; it also returns false
        /// when the pipe exists but all its instances are busy, and a successful open connects
        /// briefly to a waiting server instance.
        /// </summary>
        public static bool PipeExists(string pipeName)
        {
            pipeName = @"\\.\pipe\" + pipeName;
            var handle = CreateFile(pipeName, DesiredAccess.QueryDeviceOnly, ShareMode.NotShared, IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING, FlagsAndAttributes.None, IntPtr.Zero);

            if (!handle.IsInvalid)
            {
                handle.Close();
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
