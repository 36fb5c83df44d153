/*
 * Forms the first page of a product setup. A logo sits at the top, a list of license links below
 * it, then an embedded browser showing a start page from the application's Help folder, and a Next
 * button at the bottom. Callers set Logo, StarPageUrl and the license list through AddEulas.
 * Clicking a license link opens its file from the products root folder with the shell. Clicking
 * Next raises StartInstallation, and what happens after that is left to whoever subscribes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Security.Permissions;

using Dalnovik.Gui;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.Steps;

namespace Dalnovik.SetupAssistant.Steps {
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public partial class ProductStartPage : UserControl {

        /// <summary>
        /// Initializes a new instance of the ProductStartPage class.
        /// </summary>
        public ProductStartPage() {
            InitializeComponent();
        }

        public Bitmap Logo {
            get {
                return (Bitmap)picLogo.Image;
            }
            set {
                picLogo.Image = value;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        public string StarPageUrl {
            get {
                return webBrowser1.Url.ToString();
            }
            set {
                // A null or empty value is ignored, so the page already shown stays.
                if (!String.IsNullOrEmpty(value)) {
                    webBrowser1.Url = new Uri(AbsoluteUrl(value));
                }
            }
        }

        /// <summary>
        /// Joins a relative file name under the Help folder of the startup path, e.g. "start.htm"
        /// gives "&lt;StartupPath&gt;\Help\start.htm". The Uri built from it is a file path; null
        /// or empty input returns null.
        /// </summary>
        private static string AbsoluteUrl(string url) {
            if (String.IsNullOrEmpty(url)) {
                return null;
            }
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\\Help\\{1}", Application.StartupPath, url);
        }

        public string ProductId {
            get;
            set;
        }

        public string ProductName {
            get;
            set;
        }

        public void AddEulas(Collection<Eula> eulas) {
            // The panel height is reset and then grows by each label's height plus its top and
            // bottom margins. An empty collection leaves the panel at height 0, which hides it.
            panelEula.Height = 0;
            foreach (Eula eula in eulas) {
                LinkLabel label = new LinkLabel();
                label.Text = eula.DisplayName;
                label.Dock = DockStyle.Top;
                // The Eula object rides in Tag so that the shared click handler can tell which
                // license was clicked.
                label.Tag = eula;
                label.LinkColor = linkColor;
                label.ForeColor = linkColor;
                label.Padding = new Padding(6, 2, 0, 0);
                label.Click += new EventHandler(eulaLink_Click);

                panelEula.Controls.Add(label);
                panelEula.Height += label.Height + label.Margin.Top + label.Margin.Bottom;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void eulaLink_Click(object sender, EventArgs e) {
            LinkLabel link = sender as LinkLabel;
            if (link != null) {
                Eula eula = link.Tag as Eula;
                if (eula != null) {
                    string eulaPath = Path.Combine(FolderStructureUtilities.ProductsRootFolder(), eula.FileName);
                    if (File.Exists(eulaPath)) {
                        Process.Start(eulaPath);
                    } else {
                        ErrorDialog.DisplayError(String.Format(System.Globalization.CultureInfo.InvariantCulture, "File missing: {0}", eulaPath));
                    }
                }
            }
        }

        /// <summary>
        /// Raised only by the Next button; it has no arguments beyond the sender.
        /// </summary>
        public event EventHandler StartInstallation;

        private void OnStartInstallation() {
            if (StartInstallation != null) {
                StartInstallation(this, EventArgs.Empty);
            }
        }
        private void buttonNext_Click(object sender, EventArgs e) {
            OnStartInstallation();
        }

        /// <summary>
        /// Set by a field initializer, so the color is ready before the constructor runs and before
        /// AddEulas uses it.
        /// </summary>
        private Color linkColor = Color.FromArgb(31, 62, 200);
    }
}
