using System.IO;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Where and how a <see cref="FileTraceWriter"/> writes. The path may be changed while tracing;
    /// the writer follows it on its next message.
    /// </summary>
    public class FileWriterConfig
    {
        /// <summary>
        /// Size in bytes above which the trace file is moved to <see cref="TraceBackupFile"/>.
        /// </summary>
        public const long DefaultMaxBytesFileSize = 10 * 1024 * 1024;

        public FileWriterConfig(string filePath, bool clearFile)
        {
            FilePath = filePath;
            ClearFile = clearFile;
            MaxBytesFileSize = DefaultMaxBytesFileSize;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// If true, the previous trace is moved to the backup file when writing starts.
        /// </summary>
        public bool ClearFile { get; set; }

        public long MaxBytesFileSize { get; set; }

        /// <summary>
        /// The trace file's path with the extension ".bak".
        /// </summary>
        public string TraceBackupFile
        {
            get { return Path.ChangeExtension(FilePath, ".bak"); }
        }
    }
}
