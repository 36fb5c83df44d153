using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// The licence panel of the older Windows Forms assistant: the product's licence icon, what is
    /// known about its licence, and a button that installs a licence (none yet) or updates it.
    /// Subclasses load the licence in CheckLicense and add it in InstallLicense/UpdateLicense.
    /// </summary>
    public class LicenseStepBase : UserControl
    {
        private readonly PictureBox pictureLicense;
        private readonly Label labelInformation;
        private readonly Button buttonAction;

        /// <param name="licenseIcon">The icon's file, relative to the program's folder.</param>
        public LicenseStepBase(string licenseIcon)
        {
            pictureLicense = new PictureBox { Dock = DockStyle.Left, Width = 56, SizeMode = PictureBoxSizeMode.CenterImage };
            labelInformation = new Label { Dock = DockStyle.Fill, Padding = new Padding(4) };
            buttonAction = new Button { Dock = DockStyle.Right, Width = 120 };
            buttonAction.Click += buttonAction_Click;
            Controls.Add(labelInformation);
            Controls.Add(pictureLicense);
            Controls.Add(buttonAction);
            Dock = DockStyle.Top;
            Height = 64;

            string iconFile = string.IsNullOrEmpty(licenseIcon) ? null : Path.Combine(Application.StartupPath, licenseIcon);
            if (iconFile != null && File.Exists(iconFile))
                pictureLicense.Image = Image.FromFile(iconFile);
        }

        public string LicensedProductName { get; set; }

        public string LicensedProductId { get; set; }

        /// <summary>
        /// The installed licence, or null when there is none.
        /// </summary>
        public Dalnovik.License.LicenseBase License { get; set; }

        /// <summary>
        /// Shows the licence's state; subclasses load License first.
        /// </summary>
        protected internal virtual void CheckLicense()
        {
            if (License == null)
            {
                SetLicenseInformation("No license is installed for " + LicensedProductName + ".");
                buttonAction.Text = "Install license...";
            }
            else
            {
                SetLicenseInformation(GetLicenseInformation());
                buttonAction.Text = "Update license...";
            }
        }

        protected internal virtual string GetLicenseInformation()
        {
            return License.LicenseStateMessage;
        }

        protected void SetLicenseInformation(string text)
        {
            labelInformation.Text = text;
        }

        /// <summary>
        /// Runs when the button is clicked while no licence is installed.
        /// </summary>
        protected virtual void InstallLicense()
        {
        }

        /// <summary>
        /// Runs when the button is clicked while a licence is installed.
        /// </summary>
        protected virtual void UpdateLicense()
        {
        }

        private void buttonAction_Click(object sender, EventArgs e)
        {
            if (License == null)
                InstallLicense();
            else
                UpdateLicense();
        }
    }
}
