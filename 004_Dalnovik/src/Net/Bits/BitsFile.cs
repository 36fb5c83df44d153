namespace Dalnovik.Net.Bits {
    /// <summary>
    /// Represents information about a background copy file.
    /// </summary>
    public class BitsFile {
        /// <summary>
        /// Every property calls into this COM object on each read; nothing is cached.
        /// </summary>
        private IBackgroundCopyFile backgroundCopyFile;

        internal BitsFile(IBackgroundCopyFile backgroundCopyFile) {
            this.backgroundCopyFile = backgroundCopyFile;
        }

        /// <summary>
        /// Gets the name of the local file.
        /// </summary>
        /// <value>fully qualified path to local file</value>
        public string LocalFileName {
            get {
                string fn;
                backgroundCopyFile.GetLocalName(out fn);
                return fn;
            }
        }

        /// <summary>
        /// Gets the file name on the remote server.
        /// </summary>
        /// <value>Fully qualified remote name of the destination file.</value>
        public string RemoteFileName {
            get {
                string fn;
                backgroundCopyFile.GetRemoteName(out fn);
                return fn;
            }
        }

        /// <summary>
        /// Gets the number of bytes to transfer for the file.
        /// </summary>
        /// <value>The total number of bytes to transfer for the file.</value>
        public long BytesTotal {
            get {
                FileProgress fp;
                // Each property fetches its own progress snapshot. BytesTotal and BytesTransferred
                // read one after another may come from different moments of the transfer.
                backgroundCopyFile.GetProgress(out fp);
                // The native counts are unsigned 64-bit. An unknown size is reported as the
                // all-ones value, which this unchecked cast turns into -1; for example,
                // 0xFFFFFFFFFFFFFFFF becomes -1.
                return (long)fp.BytesTotal;
            }
        }

        /// <summary>
        /// Gets the number of bytes transferred for the file.
        /// </summary>
        /// <value>The number of bytes transferred from the transient source file to the application-specified destination file</value>
        /// <remarks>If the file has been completely downloaded, equals BytesTotal.
        /// BytesTransferred is a dynamic property. While the file is transferring, this property reports the number of bytes transferred 
        /// at the moment you read it. When the file has been completely transferred (that is, the job is complete), the value of this 
        /// property equals the value of the BytesTotal property.</remarks>
        public long BytesTransferred {
            get {
                FileProgress fp;
                backgroundCopyFile.GetProgress(out fp);
                // While the job runs, this may be less than BytesTotal. A value read before the
                // size is known is compared against -1.
                return (long)fp.BytesTransferred;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the file has transferred.
        /// </summary>
        /// <value>TRUE if file has been downloaded to local computer and is available for examining.</value>
        public bool Completed  {
            get {
                FileProgress fp;
                backgroundCopyFile.GetProgress(out fp);
                bool b = false;
                // Completed is a Win32 BOOL, so any nonzero value means the file has transferred,
                // not only 1.
                if (fp.Completed == 0)
                    b = false;
                else
                    b = true;
                return b;
            }
        }
    }
}
