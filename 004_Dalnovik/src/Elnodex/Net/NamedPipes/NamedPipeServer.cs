/*
 * Creates the server end of a local named pipe and serves one client connection over it. The
 * constructor calls CreateNamedPipeServerEnd, which makes a message-type pipe with 2,048,000-byte
 * buffers and a 10,000 ms default timeout. WaitForClientToConnect must run next: it blocks until a
 * client opens the pipe and only then builds the FileStream and whichever UTF-16 reader or writer
 * openMode allows. The read and write methods use those objects, so they require a prior
 * connection. ClosePipe, also run by Dispose, closes writer, reader, stream and handle in that
 * order, and the impersonation pair runs code under the client's identity until reverted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;

namespace Elnodex.Net.NamedPipes
{
    public class NamedPipeServer : IDisposable
    {
        /// <summary>
        /// Passed as nMaxInstances; 255 is the Win32 value for no instance limit, so further
        /// servers can create more instances of the same name.
        /// </summary>
        public const int PIPE_UNLIMITED_INSTANCES = 255;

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
        /// Only PIPE_TYPE_READ_BYTE_WRITE_MESSAGE (0x4) is used: the pipe is created as message
        /// type while the handle keeps byte read mode.
        /// </summary>
        public enum PipeMode : uint
        {
            PIPE_TYPE_READ_BYTE_WRITE_BYTE = 0x0,
            PIPE_TYPE_READ_BYTE_WRITE_MESSAGE = 0x4,
            PIPE_TYPE_READ_MESSAGE_WRITE_BYTE = 0x2,
            PIPE_TYPE_READ_MESSAGE_WRITE_MESSAGE = 0x6
        }

        /// <summary>
        /// Bit flags: DUPLEX (0x3) is INBOUND | OUTBOUND; the value goes straight to
        /// CreateNamedPipe as dwOpenMode and is also bit-tested to pick the FileAccess and the
        /// reader or writer.
        /// </summary>
        [Flags]
        public enum PipeOpenMode : uint
        {
            PIPE_ACCESS_INBOUND = 0x1,
            PIPE_ACCESS_OUTBOUND = 0x2,
            PIPE_ACCESS_DUPLEX = 0x3
        }

        /// <summary>
        /// Set once in the constructor; for a server, inbound means it reads what the client
        /// writes.
        /// </summary>
        private readonly PipeOpenMode openMode;
        /// <summary>
        /// Created by CreateNamedPipe in the constructor and shared with the FileStream built once
        /// a client connects.
        /// </summary>
        private SafeFileHandle handlePipe;

        private FileStream pipeFileStream;


        /// <summary>
        /// Full path with the local pipe prefix, used in error messages.
        /// </summary>
        private string pipeName;


        /// <summary>
        /// Exists only after WaitForClientToConnect and only for directions openMode grants; null
        /// before that and after ClosePipe.
        /// </summary>
        private StreamReader pipeStreamReader;

        /// <summary>
        /// Same lifetime as the reader, but created only for outbound or duplex modes.
        /// </summary>
        private StreamWriter pipeStreamWriter;

        /// <summary>
        /// CharSet.Unicode binds these imports to the wide-character entry points, such as
        /// CreateFileW and CreateNamedPipeW.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string lpFileName, DesiredAccess dwDesiredAccess, ShareMode dwShareMode,
            IntPtr NoSecurityAttributes, CreationDisposition dwCreationDisposition,
            FlagsAndAttributes dwFlagsAndAttributes, IntPtr NoTemplateFile);

        /// <summary>
        /// Returns a SafeFileHandle, so the -1 failure value shows as IsInvalid and the handle is
        /// released through Close.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateNamedPipe(
            string lpName,
            PipeOpenMode dwOpenMode,
            PipeMode dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            IntPtr NoSecurityAttributes);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DisconnectNamedPipe(SafeFileHandle hNamedPipe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(SafeFileHandle hFile);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int SetNamedPipeHandleState(SafeFileHandle hNamedPipe, PipeMode dwPipeMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int ImpersonateNamedPipeClient(SafeFileHandle hNamedPipe);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RevertToSelf();

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetUserName(StringBuilder lpBuffer, int size);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int ConvertStringSidToSid(string StringSid, IntPtr Sid);

        /// <summary>
        /// Defaults to inbound only, the counterpart of the client's outbound default.
        /// </summary>
        public NamedPipeServer(string namedPipeName) : this(namedPipeName, PipeOpenMode.PIPE_ACCESS_INBOUND)
        {
            Tracer.LogEntrance(namedPipeName);
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates the pipe but does not wait for a client; WaitForClientToConnect is the required
        /// next call.
        /// </summary>
        public NamedPipeServer(string namedPipeName, PipeOpenMode openMode)
        {
            Tracer.LogEntrance(namedPipeName, openMode);
            this.openMode = openMode;
            // 2,048,000 bytes for both the output and input buffer sizes, and a 10,000 ms default
            // timeout.
            CreateNamedPipeServerEnd(namedPipeName, 2048000, 10000);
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

        public StreamReader PipeStreamReader
        {
            get { return pipeStreamReader; }
        }

        public StreamWriter PipeStreamWriter
        {
            get { return pipeStreamWriter; }
        }

        public void Dispose()
        {
            ClosePipe();
        }

        private void CreateNamedPipeServerEnd(string namedPipeName, uint bufferSize, uint defaultTimeOut)
        {
            Tracer.LogEntrance(namedPipeName, bufferSize, defaultTimeOut);
            // The prefix places the name in the local pipe namespace; e.g. "log" becomes
            // \\.\pipe\log, the same path the client builds.
            pipeName = @"\\.\pipe\" + namedPipeName;
            if (Tracer.Enabled)
            {
                Tracer.Log("The full Pipe name is " + pipeName);
            }
            try
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Creating the Named Pipe");
                }
                // openMode is passed unchanged as the access direction; both buffer sizes take the
                // same bufferSize value.
                handlePipe = CreateNamedPipe(pipeName,
                                                   openMode,
                                                   PipeMode.PIPE_TYPE_READ_BYTE_WRITE_MESSAGE,
                                                   PIPE_UNLIMITED_INSTANCES, bufferSize, bufferSize, defaultTimeOut,
                                                   IntPtr.Zero);

                if (handlePipe.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    var ex = new NamedPipeException();
                    Tracer.LogExit(ex);
                    throw ex;
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log("Named Pipe created, handle is: '" + handlePipe + "'");
                }
            }
            catch (Exception e)
            {
                handlePipe.Close();
                Tracer.LogExit(e);
                throw;
            }
            Tracer.LogExit();
        }

        /// <summary>
        ///   Open the pipe on the server side to let a client connect
        /// </summary>
        public void WaitForClientToConnect()
        {
            Tracer.LogEntrance();
            // Wait for the client to connect on the Server End

            int connected = ConnectNamedPipe(handlePipe, IntPtr.Zero);

            // With no overlapped structure the call blocks until a client opens the pipe; a zero
            // result is accepted in one case, below, where the client connected before this call.
            if (connected == 0)
            {
                int error = Marshal.GetLastWin32Error();
                // An already connected pipe (i.e. PIPE_CONNECTED)should indicate a client is already waiting !

                // Wrong error ...
                if (error != 535)
                {
                    // Any other error stops here, before the stream objects exist, leaving the
                    // reader and writer null.
                    var ex =
                        new Win32Exception(error,
                                           "An error occured when connecting to the pipe '" + pipeName +
                                           "', the errorcode is " + error);
                    Tracer.LogExit(ex);
                    throw ex;
                }
                // Error = 535 is a client already connected, good behavior...
                else if (Tracer.Enabled)
                {
                    Tracer.Log("A client is already waiting for the pipe on the client side.");
                }
            }

            // Exceptions while building the stream objects are logged and not rethrown, so a
            // normal return does not by itself show that the reader or writer exists.
            try
            {
                // Read and Write are added per direction; e.g. PIPE_ACCESS_DUPLEX (0x3) gives
                // FileAccess.ReadWrite.
                FileAccess fileAccess = 0;

                if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
                {
                    fileAccess |= FileAccess.Read;
                }
                if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
                {
                    fileAccess |= FileAccess.Write;
                }

                // Create the user pipe in binary mode, no encoding just pass through the source
                if (Tracer.Enabled)
                {
                    Tracer.Log("Creating the Pipe Filestream");
                }
                // Uses the default buffer size; the FileStream wraps the same handlePipe this
                // object keeps.
                pipeFileStream = new FileStream(handlePipe, fileAccess);
                if (Tracer.Enabled)
                {
                    Tracer.Log("Creating the Stream Reader");
                }
                if ((openMode & PipeOpenMode.PIPE_ACCESS_INBOUND) != 0)
                {
                    // Encoding.Unicode is UTF-16 little-endian, matching the client's writer.
                    pipeStreamReader = new StreamReader(pipeFileStream, Encoding.Unicode);
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Created the Stream Reader");
                    }
                }
                if ((openMode & PipeOpenMode.PIPE_ACCESS_OUTBOUND) != 0)
                {
                    // Both the reader and the writer wrap the one FileStream.
                    pipeStreamWriter = new StreamWriter(pipeFileStream, Encoding.Unicode);
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Created the Stream Writer");
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Log(exception);
            }
            Tracer.LogExit();
        }

        /// <summary>
        ///   Read a line from the Client end of the pipe
        /// </summary>
        /// <returns>Returns the line read from the client, or null at the end of the stream</returns>
        public String ReadMessageFromPipe()
        {
            // ReadLine blocks until a line break arrives; a client writing with
            // WriteToPipeWithLineFeed produces one line per call.
            String message = pipeStreamReader.ReadLine();
            return message;
        }

        /// <summary>
        /// Flushes after every write so the client receives the text at once rather than when the
        /// buffer fills or the writer closes.
        /// </summary>
        public void WriteToPipe(string message)
        {
            pipeStreamWriter.Write(message);
            pipeStreamWriter.Flush();
        }

        /// <summary>
        /// Appends "\n" so a ReadLine on the other end returns this message as one line.
        /// </summary>
        public void WriteToPipeWithLineFeed(string message)
        {
            pipeStreamWriter.Write(message + "\n");
            pipeStreamWriter.Flush();
        }

        public void ClosePipe()
        {
            // Each object is closed and then nulled, so a second ClosePipe call skips it; the
            // writer goes first because closing it flushes into the stream.
            if (pipeStreamWriter != null)
            {
                pipeStreamWriter.Close();
                pipeStreamWriter = null;
            }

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

            // These steps run only while the handle is still open, so a repeated call does not
            // flush or disconnect twice; flushing first matters because on a pipe it waits for the
            // client to read, while DisconnectNamedPipe discards unread data.
            if (!handlePipe.IsInvalid && !handlePipe.IsClosed)
            {
                FlushFileBuffers(handlePipe);
                DisconnectNamedPipe(handlePipe);
                handlePipe.Close();
            }
        }

        /// <summary>
        /// Makes the calling thread act under the pipe client's security context; Windows allows
        /// this only after data has been read from the pipe, and RevertSecurityContextToSelf ends
        /// it.
        /// </summary>
        public void ImpersonateSecurityOfPipeClient()
        {
            Tracer.LogEntrance();
            int success;
            success = ImpersonateNamedPipeClient(handlePipe);

            if (Tracer.Enabled)
            {
                Tracer.Log("Result from ImpersonateNamedPipeClient is {0}", success.ToString());
            }

            // Zero means the call failed and no impersonation took effect; NamedPipeException is
            // thrown.
            if (success == 0)
            {
                int err = Marshal.GetLastWin32Error();
                var ee = new NamedPipeException();
                Tracer.LogExit(ee);
                throw ee;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Ends impersonation on the calling thread; a zero result from RevertToSelf raises
        /// NamedPipeException.
        /// </summary>
        public void RevertSecurityContextToSelf()
        {
            int success;

            success = RevertToSelf();
            if (success == 0)
            {
                int err = Marshal.GetLastWin32Error();
                var ee = new NamedPipeException();
                Tracer.LogExit(ee);
                throw ee;
            }
        }
    }
}
