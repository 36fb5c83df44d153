/*
 * Wraps one file of a BITS transfer job, exposing its local and remote names and its progress by
 * calling the COM file interface on every property read. Nothing is cached, so each value reflects
 * the transfer at the moment of that call.
 */
namespace Dalnovik.Bits
{
    public class BitsFile
    {
        private readonly IBackgroundCopyFile _backgroundCopyFile;

        internal BitsFile(IBackgroundCopyFile backgroundCopyFile)
        {
            _backgroundCopyFile = backgroundCopyFile;
        }

        public string LocalFileName
        {
            get
            {
                string result;
                _backgroundCopyFile.GetLocalName(out result);
                return result;
            }
        }

        public string RemoteFileName
        {
            get
            {
                string result;
                _backgroundCopyFile.GetRemoteName(out result);
                return result;
            }
        }

        /// <summary>
        /// Each progress property fetches its own FileProgress snapshot, so BytesTotal and
        /// BytesTransferred read one after the other may come from different moments.
        /// </summary>
        public long BytesTotal
        {
            get
            {
                FileProgress progress;
                _backgroundCopyFile.GetProgress(out progress);
                return (long)progress.BytesTotal;
            }
        }

        public long BytesTransferred
        {
            get
            {
                FileProgress progress;
                _backgroundCopyFile.GetProgress(out progress);
                return (long)progress.BytesTransferred;
            }
        }

        public bool Completed
        {
            get
            {
                FileProgress progress;
                _backgroundCopyFile.GetProgress(out progress);
                // The native completion flag is an integer, and any non-zero value means the file
                // has finished.
                bool value = progress.Completed != 0;
                return value;
            }
        }
    }
}
