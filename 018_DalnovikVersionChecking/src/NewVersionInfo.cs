/*
 * Plain result holder for a version check: whether a newer version exists, the URL to fetch it
 * from, and any exception the check raised.
 */
using System;

namespace Dalnovik.VersionChecking
{
    public class NewVersionInfo
    {
        public NewVersionInfo() { }

        public NewVersionInfo(bool newVersionIsAvailable, string url, Exception exception)
        {
            NewVersionIsAvailable = newVersionIsAvailable;
            URL = url;
            Exception = exception;
        }

        public bool NewVersionIsAvailable { get; set; }
        public string URL { get; set; }
        public Exception Exception { get; set; }
    }
}
