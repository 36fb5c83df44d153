/*
 * Shows help pages in a dialog whose only content is a docked embedded browser; either overload of
 * SetHelpUrl navigates it, and the string overload first parses the text into a Uri.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Dalnovik.SetupAssistant {
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public partial class HelpDialog : Form {
        public HelpDialog() {
            InitializeComponent();
        }

        public void SetHelpUrl(string url) {
            SetHelpUrl(new Uri(url));
        }
        
        public void SetHelpUrl(Uri url) {
            webBrowser1.Url = url;
        }
    }
}
