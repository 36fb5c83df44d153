using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Xml;

namespace Dalnovik.Adx.UI.View
{
    /// <summary>
    /// Interaction logic for PowerGuiDownloadDialog.xaml
    /// </summary>
    public partial class PowerGuiDownloadDialog : IDisposable
    {
        /// <summary>
        /// The default PowerGUI url.
        /// </summary>
        private const string DefaultPowerGuiUrl = "http://www.powergui.org/index.jspa";

        /// <summary>
        /// The url containing product information for Active Directory Explorer.
        /// </summary>
        private readonly Uri productInfoUrl = new Uri("http://www.vendor.example/products/versioninfo.xml");

        /// <summary>
        /// The <see cref="WebClient"/> used to download the product information file.
        /// </summary>
        private readonly WebClient client;

        /// <summary>
        /// The url used to download PowerGUI.
        /// </summary>
        private volatile string powerGuiDownloadUrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="PowerGuiDownloadDialog"/> class.
        /// </summary>
        public PowerGuiDownloadDialog()
        {
            InitializeComponent();

            this.client = new WebClient();
            // The handler fills powerGuiDownloadUrl, which BrowseExecuted polls. The field is
            // volatile because it is read repeatedly in a loop.
            this.client.DownloadDataCompleted += OnDownloadCompleted;

            if (ApplicationSettings.DisableAutoInternetAccess)
            {
                // If we're not allowed to talking on the internet without the user's input, just use the link.
                powerGuiDownloadUrl = DefaultPowerGuiUrl;
            }
            else
            {
                // Fire a download request... this updates the powerGuiDownloadUrl if successful.
                StartGetPowerGuiLink();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts attempting to the PowerGUI link on a separate thread.
        /// </summary>
        private void StartGetPowerGuiLink()
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                this.client.DownloadDataAsync(this.productInfoUrl);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        private void OnDownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            // On failure the URL stays null, and BrowseExecuted falls back to DefaultPowerGuiUrl.
            if (e.Error == null)
            {
                var payload = Encoding.UTF8.GetString(e.Result);
                // Encoding.UTF8.GetString keeps a leading byte order mark as a character. It is
                // dropped so the XML parser starts at the markup.
                if (payload.Length > 0 && payload[0] == 65279)
                {
                    payload = payload.Substring(1);
                }

                this.powerGuiDownloadUrl = ParseProductData(payload);
            }
        }

        /// <summary>
        /// Parses the product information XML data for the PowerGUI link.
        /// </summary>
        /// <param name="payload">The data containing the XML product data.</param>
        /// <returns>The <see cref="string"/> containing the PowerGUI link.</returns>
        private static string ParseProductData(string payload)
        {
            // Only the first product named Quest PowerGUI counts. A missing, relative or
            // non-http(s) url returns null without looking further.
            XmlReader reader = XmlReader.Create(new StringReader(payload));
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element
                    && reader.LocalName == "product" && reader["name"] == "Quest PowerGUI")
                {
                    Uri url;
                    if (Uri.TryCreate(reader["url"], UriKind.Absolute, out url)
                        && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
                    {
                        return url.AbsoluteUri;
                    }

                    return null;
                }
            }

            return null;
        }

        private void BrowseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Blocks for at most 5000 ms, checking every 100 ms, so there are up to 50 checks
            // before the default is used.
            Cursor = Cursors.Wait;

            // Allow a couple seconds for the download to complete.
            for (int t = 0; t < 5000; t += 100)
            {
                if (this.powerGuiDownloadUrl != null)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            // If we couldn't discover a url from the downloaded product data...
            this.powerGuiDownloadUrl = this.powerGuiDownloadUrl ?? DefaultPowerGuiUrl;

            // Shell execute opens the URL with its default handler. Process.Start may return null
            // here, which the using statement accepts.
            var startInfo = new ProcessStartInfo(this.powerGuiDownloadUrl)
            {
                UseShellExecute = true
            };
            using (Process.Start(startInfo))
            {
            }

            Close();
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="PowerGuiDownloadDialog"/> is reclaimed by garbage collection.
        /// </summary>
        ~PowerGuiDownloadDialog()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources used by the <see cref="PowerGuiDownloadDialog"/>.
        /// </summary>
        /// <param name="disposing"><c>True</c> if the object is disposing.</param>
        private void Dispose(bool disposing)
        {
            // Only the WebClient is released, and only on an explicit Dispose; the finalizer path
            // does nothing.
            if (disposing)
            {
                this.client.Dispose();
            }
        }
    }
}
