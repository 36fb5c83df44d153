/*
 * Mutable value type pairing two strings, LocalFile and RemoteFile, each stored in a private field
 * behind a plain get/set property.
 */
using Dalnovik.Diagnostics;

namespace Dalnovik.Bits
{
    public struct BitsJobFile
    {
        private string localFile;
        public string LocalFile
        {
            get { return localFile; }
            set { localFile = value; }
        }
        private string remoteFile;
        public string RemoteFile
        {
            get { return remoteFile; }
            set { remoteFile = value; }
        }
    }

}
