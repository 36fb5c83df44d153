/*
 * Checks a web-hosted XML version list for a newer release of one product and offers it to the
 * user. CheckForNewVersion starts a thread that downloads the XML, turns the product element
 * matching productName into a VersionInfo, and shows a dialog only when the remote version is
 * newer than the local one and the local one is at least the remote upgrades-from version. The
 * dialog is marshalled onto the owner control's UI thread. The user's hide choice is stored per
 * version under HKCU and read back on later checks, and latestVersionInfo carries the result from
 * the worker to the display code.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Dalnovik.Diagnostics;

namespace Dalnovik.VersionManager
{
	class VersionInfo
	{
		public VersionInfo(string productName, string url, string version, string upgradesFrom, string versionName)
		{
			Tracer.LogEntrance(productName, url, version, upgradesFrom, versionName);

			ProductName = productName;
			Url = url;
			// A missing version attribute arrives as an empty string and throws here; the
			// exception reaches the worker's catch and no dialog appears.
			Version = new Version(version);
			VersionName = versionName;

			int major = 0, minor = 0, build = 0, revision = 0;

			// parse upgradesFrom
			if (!string.IsNullOrEmpty(upgradesFrom))
			{
				string[] upgradesFromVersionParts = upgradesFrom.Split('.');

				try
				{
					if (upgradesFromVersionParts.Length >= 1) major = int.Parse(upgradesFromVersionParts[0]);
					if (upgradesFromVersionParts.Length >= 2) minor = int.Parse(upgradesFromVersionParts[1]);
					if (upgradesFromVersionParts.Length >= 3) build = int.Parse(upgradesFromVersionParts[2]);
					if (upgradesFromVersionParts.Length >= 4) revision = int.Parse(upgradesFromVersionParts[3]);
				}
				catch (Exception ex)
				{
					Tracer.Log(ex);
				}
			}

			UpgradesFrom = new Version(major, minor, build, revision);

			Tracer.LogExit();
		}

		public string ProductName { get; private set; }

		public string Url { get; private set; }
		public Version Version { get; private set; }
		public string VersionName { get; private set; }

		public Version UpgradesFrom { get; private set; }
	}

	public class VersionChecker
	{
		/// <summary>
		/// Subkey under registryRoot that holds one value per skipped remote version.
		/// </summary>
		private const string registrySubKey = "SkippedVersionNotifications";
		private const string VersionInfoUrl = "https://www.vendor-updates.example/products/VersionInfo.xml";

		private readonly Version localVersion;

		private readonly Control ownerControl;
		private readonly string productName;
		private readonly string registryRoot;

		/// <summary>
		/// Written by the worker thread before DisplayNewVersionMessage reads it on the UI thread.
		/// </summary>
		private VersionInfo latestVersionInfo;

		/// <summary>
		/// Only stores its arguments; no network or registry access happens until
		/// CheckForNewVersion.
		/// </summary>
		public VersionChecker(Control ownerControl, string registryRoot, string productName, Version localVersion)
		{
			Tracer.LogEntrance(ownerControl, registryRoot, productName, localVersion);

			this.ownerControl = ownerControl;
			this.registryRoot = registryRoot;
			this.productName = productName;
			this.localVersion = localVersion;

			Tracer.LogExit();
		}

		private static VersionInfo GetLatestVersion(string versionInfo, string productName)
		{
			Tracer.LogEntrance(versionInfo, productName);

			// Load xml doc
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver the parser does not fetch external DTDs or entities named by the
			// downloaded document.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(versionInfo);

			// Find element with name that matches productName
			XmlElement productElement = (XmlElement) xmlDoc.SelectSingleNode(string.Format("//product[@name = \"{0}\"]", productName));

			// The XPath takes the first product element anywhere in the document whose name
			// matches exactly and case-sensitively; no match is an error the worker logs.
			if (productElement == null)
			{
				Exception ex = new Exception(string.Format("A matching element for the product '{0}' could not be found in the version xml.", productName));
				Tracer.LogExit(ex);
				throw ex;
			}

			VersionInfo result = new VersionInfo(productElement.GetAttribute("name"),
			                                     productElement.GetAttribute("url"),
			                                     productElement.GetAttribute("version"),
			                                     productElement.GetAttribute("upgrades"),
			                                     productElement.GetAttribute("versionName"));

			Tracer.LogExit(result);
			return result;
		}

		private static string ReadWebFile(string versionUrl)
		{
			Tracer.LogEntrance(versionUrl);

			StringBuilder xmlVersionInfo = new StringBuilder();
			WebRequest webRequest = WebRequest.Create(versionUrl);
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				using (Stream stream = webResponse.GetResponseStream())
				{
					// The body is decoded as UTF-8 whatever charset the response declares.
					using (StreamReader streamReader = new StreamReader(stream, Encoding.GetEncoding("utf-8")))
					{
						// Seeded with 256 so the loop runs at least once; it reads 256-char chunks
						// until Read returns 0 at end of stream.
						int readChars = 256;
						while (readChars > 0)
						{
							char[] chars = new char[256];
							readChars = streamReader.Read(chars, 0, 256);

							if (readChars > 0)
							{
								xmlVersionInfo.Append(chars, 0, readChars);
							}
						}
					}
				}
			}

			string result = xmlVersionInfo.ToString();

			Tracer.LogExit(result);
			return result;
		}

		public void CheckForNewVersion()
		{
			Tracer.LogEntrance();

			// A new Thread is a foreground thread by default, so an unfinished request can keep
			// the process alive; the call returns at once.
			ThreadStart threadStarter = CheckForNewVersionWorker;
			Thread thread = new Thread(threadStarter);
			thread.Start();

			Tracer.LogExit();
		}

		private void CheckForNewVersionWorker()
		{
			Tracer.LogEntrance();

			try
			{
				string versionInfo = ReadWebFile(VersionInfoUrl);
				if (!string.IsNullOrEmpty(versionInfo))
				{
					latestVersionInfo = GetLatestVersion(versionInfo, productName);
					if (latestVersionInfo.Version > localVersion &&
					    localVersion >= latestVersionInfo.UpgradesFrom)
					{
						// The skip flag is keyed by the remote version, so a later release has no
						// flag and is shown again.
						bool hideNotification = GetHideVersionUpgradeNotification(latestVersionInfo.Version);

						if (!hideNotification)
						{
							if (ownerControl.InvokeRequired)
							{
								// Invoke blocks this worker until the dialog closes and its choice
								// is written.
								ownerControl.Invoke(new MethodInvoker(DisplayNewVersionMessage));
							}
							else
							{
								DisplayNewVersionMessage();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Download, parse and comparison failures all end here, so the user sees nothing.
				Tracer.Log(ex);
				Logger.LogExceptionToEventLog(ex, string.Format("Error reading version information from the url '{0}'", VersionInfoUrl));
			}

			Tracer.LogExit();
		}

		private bool GetHideVersionUpgradeNotification(Version version)
		{
			Tracer.LogEntrance(version);

			bool result = false;

			// Read-only open; a missing key gives null and the result stays false.
			using (RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(Path.Combine(registryRoot, registrySubKey)))
			{
				if (rootKey != null)
				{
					try
					{
						result = (int) (rootKey.GetValue(version.ToString(), 0)) == 1;
					}
					catch (Exception ex)
					{
						Tracer.Log(ex);
					}
				}
			}

			Tracer.LogExit(result);
			return result;
		}

		private void SetHideVersionUpgradeNotification(Version version, bool value)
		{
			Tracer.LogEntrance(version, value);

			try
			{
				using (RegistryKey rootKey = Registry.CurrentUser.CreateSubKey(Path.Combine(registryRoot, registrySubKey)))
				{
					if (rootKey != null)
					{
						// Stored as 1 or 0, so saving false clears an earlier skip for this
						// version.
						rootKey.SetValue(version.ToString(), value ? 1 : 0);
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.Log(ex);
			}

			Tracer.LogExit();
		}

		private void DisplayNewVersionMessage()
		{
			Tracer.LogEntrance();

			try
			{
				string message = string.Format("A new version of {0} is available. " +
				                               "The lastest version is {1}, " +
				                               "you are currently running version {2}.\n\n" +
				                               "Click the link below to download the latest version.",
				                               productName,
				                               latestVersionInfo.Version,
				                               localVersion);

				NewVersionForm hideOptionsForm = new NewVersionForm(message, latestVersionInfo.Url);
				// Modal to ownerControl, which is why it must run on the UI thread.
				hideOptionsForm.ShowDialog(ownerControl);

				// Saved each time the dialog closes, whatever HideNotification reports.
				SetHideVersionUpgradeNotification(latestVersionInfo.Version, hideOptionsForm.HideNotification);
			}
			catch (Exception ex)
			{
				string message = string.Format("The following exception occured when reading the version info from '{0}'", VersionInfoUrl);
				Logger.LogExceptionToEventLog(ex, message);
			}

			Tracer.LogExit();
		}
	}
}
