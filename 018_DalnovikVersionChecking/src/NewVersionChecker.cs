using System;
using System.ComponentModel;
using System.ServiceModel;

namespace Dalnovik.VersionChecking
{
    public static class NewVersionChecker
    {
        /// <summary>
        /// Checks asynchronously for new version and gives result to the callback method given.
        /// This method is always safe to call from the GUI thread.
        /// The callback method is always called in the GUI thread.
        /// </summary>
        /// <param name="productName">Name of the calling product.</param>
        /// <param name="componentName">Name of the calling component.</param>
        /// <param name="localVersion">The current local version to check against.</param>
        /// <param name="callback">The callback method called when the check is done. Can read the Error/NewVersionIsAvailable or/and URL of NewVersionInfo.</param>
        public static void CheckForNewVersionAsync(string productName, string componentName, string localVersion, Action<NewVersionInfo> callback)
        {
            var worker = new BackgroundWorker();

            worker.DoWork += delegate(object o, DoWorkEventArgs e)
            {
                // Runs on a thread-pool thread, so the blocking service calls stay off the GUI
                // thread.
                e.Result = CheckForNewVersion(productName, componentName, localVersion);
            };

            worker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs e)
            {
                // Raised through the synchronization context captured by RunWorkerAsync, which is
                // why a GUI caller gets the callback on its own thread.
                callback((NewVersionInfo)e.Result);
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Synchronous method that returns a NewVersionInfo object.
        /// Don't use this method in the GUI thread if it can take time.
        /// </summary>
        /// <param name="productName">Name of the calling product.</param>
        /// <param name="componentName">Name of the calling component.</param>
        /// <param name="localVersion">The current local version to check against.</param>
        /// <returns>A NewVersionInfo class that holds information about the result.</returns>
        public static NewVersionInfo CheckForNewVersion(string productName, string componentName, string localVersion)
        {
            var client = new VersionCheckerClient();

            // Prepare result class first - in case that something unexpected happends
            var result = new NewVersionInfo();
            try
            {
                // The service answers "is latest", so the flag is its negation. The URL is fetched
                // only when it is needed and otherwise stays null.
                result.NewVersionIsAvailable = !client.IsLatestVersion(productName, componentName, localVersion);
                // Find out the URL to download the new version
                if (result.NewVersionIsAvailable) result.URL = client.GetResponseUrl(productName, componentName, localVersion);
            }
            catch (Exception exception)
            {
                // Failures are returned, not thrown. If GetResponseUrl fails,
                // NewVersionIsAvailable is already true while URL is null.
                result.Exception = exception;
            }
            finally
            {
                // Close on a faulted channel throws, so a faulted client is aborted instead.
                if (client.State != CommunicationState.Faulted) client.Close(); else client.Abort();
            }

            return result;
        }
    }
}
