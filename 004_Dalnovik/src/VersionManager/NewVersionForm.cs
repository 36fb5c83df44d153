using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dalnovik.Diagnostics;

namespace Dalnovik.VersionManager
{
	/// <summary>
	/// Tells the user about a newer version: the message, a link to the download page and a box to
	/// hide the notice for this version, which <see cref="HideNotification"/> reports after the
	/// dialog closes.
	/// </summary>
	public class NewVersionForm : Form
	{
		private readonly CheckBox hideNotificationCheckBox;
		private readonly string url;

		public NewVersionForm(string message, string url)
		{
			Tracer.LogEntrance(message, url);

			this.url = url;

			Text = "New version available";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(420, 190);

			Label messageLabel = new Label { Text = message, Location = new Point(12, 12), Size = new Size(396, 90) };

			LinkLabel downloadLink = new LinkLabel { Text = url, Location = new Point(12, 106), Size = new Size(396, 20) };
			downloadLink.LinkClicked += OnDownloadLinkClicked;

			hideNotificationCheckBox = new CheckBox
			{
				Text = "Do not notify me about this version again",
				Location = new Point(12, 132),
				Size = new Size(300, 24)
			};

			Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(333, 156), Size = new Size(75, 25) };
			AcceptButton = okButton;

			Controls.AddRange(new Control[] { messageLabel, downloadLink, hideNotificationCheckBox, okButton });

			Tracer.LogExit();
		}

		/// <summary>
		/// True when the user checked the box to hide the notice for this version.
		/// </summary>
		public bool HideNotification
		{
			get { return hideNotificationCheckBox.Checked; }
		}

		private void OnDownloadLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Tracer.LogEntrance(url);

			// The default browser opens the download page.
			Process.Start(url);

			Tracer.LogExit();
		}
	}
}
