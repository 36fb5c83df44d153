/*
 * Checks and installs a Sentinel MSI package on the domain controllers of the current user's
 * domain, with one worker thread per controller. Validate probes every discovered controller and
 * records a status text on its DomainControllerInfo. Execute reads the expected x86 and x64
 * versions from the product folder and requires the share to hold packages of exactly those
 * versions. It then starts msiexec remotely through WMI on each selected controller and polls
 * until that process ends. The worker threads share the cached controller list, the two version
 * fields and the progress counters, which UpdateProgress advances under a static lock.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Dalnovik.Net.ActiveDirectory;
using Dalnovik.Setup.Msi;

namespace Dalnovik.SetupAssistant.Model
{
	[StepCommand(StepType.SPPSentinelInstallation)]
	public class SPPSentinelInstallationCommand : StepBase
	{
		private const string AccessDeniedStateName = "Access Denied";
		/// <summary>
		/// Format slots are {0} the share path, {1} the package file name and {2} the log file
		/// path; the package installs silently for all users and any reboot is suppressed.
		/// </summary>
		private const string InstallCommand = "msiexec.exe /i \"{0}\\{1}\" /qn /lvoicewarmup {2} ALLUSERS=1 REBOOT=ReallySuppress";
		private const string InstalledRebootStateName = "Installation completed, reboot required to activate Sentinel.";
		private const string InstalledStateName = "Installed";
		private const string InstallingStateName = "Installing...";
		private const string SentinelMissingStateName = "Sentinel missing";
		/// <summary>
		/// Input property that holds the selected controller names joined by '|';
		/// SelectedDomainControllers parses it.
		/// </summary>
		public const string SelectedDomainControllersKey = "SelectedDomainControllers";
		private const string SentinelPackageName32 = "CaltafenPasswordPolicySentinel-x86.msi";
		private const string SentinelPackageName64 = "CaltafenPasswordPolicySentinel-x64.msi";
		private const string VerifyingStateName = "Verifying...";
		/// <summary>
		/// Static, so one lock is shared by every instance of this step, not only by the threads of
		/// one run.
		/// </summary>
		private static readonly object ProgressLockObject = new object();
		/// <summary>
		/// _currentProgress is the 1-based number of the next finished server and _maxProgress is
		/// the server count; UpdateProgress divides the first by the second.
		/// </summary>
		private float _currentProgress;
		private List<DomainControllerInfo> _domainControllers;
		private float _maxProgress;
		/// <summary>
		/// Expected package versions, set only by ReadSentinelSetupVersionFromProductFolder, so
		/// they stay null until Execute has read them.
		/// </summary>
		private System.Version _sentinelx64Version;
		private System.Version _sentinelx86Version;

		public SPPSentinelInstallationCommand(Component parentComponent, string path) : base(parentComponent, path)
		{
		}


		public override bool IsProgressBarIndeterminate
		{
			get { return false; }
		}


		protected override bool UseProgressBar
		{
			get { return true; }
		}

		public List<DomainControllerInfo> DomainControllers
		{
			// The directory is queried once, on first access, and the list is then cached, so the
			// status objects the threads change are the same ones later readers see; a directory
			// failure caches an empty list.
			get { return _domainControllers ?? (_domainControllers = GetDomainControllers().ToList()); }
		}

		public List<string> SelectedDomainControllers
		{
			get
			{
				// Built anew on each access from the input property: "dc1|dc2" gives two names, a
				// missing or empty value gives none, and "dc1||dc2" keeps an empty middle entry.
				var selectedDomainControllers = new List<string>();
				if (InputProperties.ContainsKey(SelectedDomainControllersKey))
				{
					var concatenatedString = InputProperties[SelectedDomainControllersKey];
					if (!string.IsNullOrEmpty(concatenatedString))
					{
						var items = concatenatedString.Split('|');
						selectedDomainControllers.AddRange(items);
					}
				}
				return selectedDomainControllers;
			}
		}

		private string ShareName
		{
			// The remote msiexec command reads the package from this path, so the path is resolved
			// on each controller as well as here.
			get { return GetOutputProperty("Share"); }
		}


		/// <summary>
		/// Any directory failure gives an empty array rather than an exception. The sequence is
		/// materialised here, so the ComputerIdentity lookups happen inside the try.
		/// </summary>
		private static IEnumerable<DomainControllerInfo> GetDomainControllers()
		{
			try
			{
				var domainIdentity = DomainIdentity.FromCurrentUser();
				var domain = new Dalnovik.Net.ActiveDirectory.Domain(domainIdentity.LdapPath.Value, domainIdentity.DnsName.Value);
				// Each controller starts in the Verifying state, and its NetBiosName is taken from
				// the FlatName of a ComputerIdentity built from the controller name.
				return
					domain.GetDCPaths().Select(
						name => new { name, identity = new ComputerIdentity(name) }).Select(
							a => new DomainControllerInfo
							{
								Name = a.name,
								SentinelState = VerifyingStateName,
								NetBiosName = a.identity.FlatName.Value
							}).ToList();
			}
			catch (ActiveDirectoryOperationException)
			{
				// ignore
			}
			catch (ActiveDirectoryObjectNotFoundException)
			{
				// ignore
			}
			catch (ActiveDirectoryServerDownException)
			{
				// ignore
			}
			return new DomainControllerInfo[0];
		}


		public override void PropertiesAdded()
		{
			try
			{
				// If the domain or its server can't be reached, the error is only logged and
				// Domain stays unset; other exceptions propagate.
				InputProperties["Domain"] = DomainIdentity.FromCurrentComputer().DnsName.Value;
			}
			catch (ActiveDirectoryObjectNotFoundException ex)
			{
				Tracer.Log(ex);
			}
			catch (ActiveDirectoryServerDownException ex)
			{
				Tracer.Log(ex);
			}
		}


		protected internal override void Execute()
		{
			// Order matters: ValidateShareFiles compares the share packages against the versions
			// read here, and an exception from either check stops the step before anything is
			// installed.
			ReadSentinelSetupVersionFromProductFolder();

			ValidateShareFiles();

			InstallOnSelectedDcs();
		}


		protected internal override bool Validate()
		{
			// The outcome of the check lives only in each controller's SentinelState; this method
			// returns false whatever the servers report.
			CheckInstallationOnSelectedDcs();
			return false;
		}


		private void CheckInstallationOnSelectedDcs()
		{
			StartProgress();

			var threads = new List<Thread>();
			// Progress counts the discovered controllers, not the selected ones. With no
			// controllers no thread starts, so UpdateProgress never divides by the zero count.
			_maxProgress = DomainControllers.Count;
			_currentProgress = 1;
			foreach (var info in DomainControllers)
			{
				info.SentinelState = VerifyingStateName;
				// Each thread gets its own DomainControllerInfo, so the threads write to different
				// objects; the Join loop waits for all of them before EndProgress.
				var thread = new Thread(CheckInstallationOnServer);
				threads.Add(thread);
				thread.Start(info);
			}

			foreach (var thread in threads)
			{
				thread.Join();
			}

			EndProgress();
		}

		private void CheckInstallationOnServer(object domainControllerInfo)
		{
			Tracer.LogEntrance(domainControllerInfo);

			var info = domainControllerInfo as DomainControllerInfo;
			try
			{
				// The server's architecture picks which expected version to compare against; a
				// null from GetSentinelVersion means no Sentinel is installed there.
				var arch = Sentinel.GetServerArchitecture(new ComputerIdentity(info.Name));
				var version = Sentinel.GetSentinelVersion(info.Name);
				var currentSentinelVersion = arch == ServerArchitecture.x64 ? _sentinelx64Version : _sentinelx86Version;

				if (version == null)
				{
					info.SentinelState = SentinelMissingStateName;
					UpdateProgress();
					return;
				}

				var installedVersion = new System.Version(version);
				info.SentinelState = currentSentinelVersion == installedVersion
				                     	? InstalledStateName
				                     	: string.Format(CultureInfo.InvariantCulture, "Installed version: {0}", installedVersion);
			}
			catch (UnauthorizedAccessException ex)
			{
				if (Tracer.Enabled)
				{
					Tracer.Log(ex);
				}
				// Access denial gets its own fixed status, while the message of any other
				// exception becomes the status text shown for that server.
				info.SentinelState = AccessDeniedStateName;
			}
			catch (Exception ex)
			{
				if (Tracer.Enabled)
				{
					Tracer.Log(ex);
				}
				info.SentinelState = ex.Message;
			}

			UpdateProgress();
			Tracer.LogExit();
		}

		private void UpdateProgress()
		{
			lock (ProgressLockObject)
			{
				// Post-increment: with 4 servers the calls give 1/4, 2/4, 3/4 and 4/4, so the bar
				// reaches 1.0 on the fourth call; the lock keeps two threads from reading the same
				// counter value.
				ProgressValue = _currentProgress++/_maxProgress;
			}
		}

		private void ValidateShareFiles()
		{
			// Both packages must be on the share, even if every selected controller has the same
			// architecture.
			var setup32 = Path.Combine(ShareName, SentinelPackageName32);
			var setup64 = Path.Combine(ShareName, SentinelPackageName64);

			var setup32ShareExists = File.Exists(setup32);
			var setup64ShareExists = File.Exists(setup64);

			string message;

			if (!setup32ShareExists || !setup64ShareExists)
			{
				message = string.Format(CultureInfo.InvariantCulture, "Sentinel setup package is missing in the share {0}. Verify that the share contains the following files: '{1}' and '{2}'", ShareName, SentinelPackageName32, SentinelPackageName64);
				throw new FileNotFoundException(message);
			}

			var setup32SharePackage = new WindowsInstallerPackage(setup32);
			var setup64SharePackage = new WindowsInstallerPackage(setup64);

			var sentinelSetup32ShareVersion = new System.Version(setup32SharePackage.ProductVersion);
			var sentinelSetup64ShareVersion = new System.Version(setup64SharePackage.ProductVersion);

			// Each share package must match the product-folder version exactly, so a newer or an
			// older copy is rejected; the message lists all four versions.
			if (sentinelSetup32ShareVersion != _sentinelx86Version || sentinelSetup64ShareVersion != _sentinelx64Version)
			{
				var setupFolder = Path.Combine(Settings.ProductsRootFolder, "CaltafenPasswordPolicy");

				message = string.Format(CultureInfo.InvariantCulture, "Invalid version of Sentinel setup files in the share '{0}'. Please copy the latest version of the Sentinel installation files from '{1}'.{2}{2}Share version for x86 package is '{3}', setup version is '{4}'{2}{2}Share version for x64 package is '{5}', setup version is '{6}'{2}{2}", ShareName, setupFolder, Environment.NewLine, setup32SharePackage.ProductVersion,
					_sentinelx86Version, setup64SharePackage.ProductVersion, _sentinelx64Version);

				throw new Exception(message);
			}
		}

		private void ReadSentinelSetupVersionFromProductFolder()
		{
			// A missing package raises FileNotFoundException, which ends Execute before the share
			// is checked.
			var setupFolder = Path.Combine(Settings.ProductsRootFolder, "CaltafenPasswordPolicy");

			var setup32 = Path.Combine(setupFolder, SentinelPackageName32);
			if (File.Exists(setup32))
			{
				var setupInfo = new WindowsInstallerPackage(setup32);
				_sentinelx86Version = new System.Version(setupInfo.ProductVersion);
			}
			else
			{
				throw new FileNotFoundException("Sentinel setup package missing", setup32);
			}

			var setup64 = Path.Combine(setupFolder, SentinelPackageName64);
			if (File.Exists(setup64))
			{
				var setupInfo = new WindowsInstallerPackage(setup64);
				_sentinelx64Version = new System.Version(setupInfo.ProductVersion);
			}
			else
			{
				throw new FileNotFoundException("Sentinel setup package missing", setup64);
			}
		}

		private void InstallOnSelectedDcs()
		{
			Tracer.LogEntrance();

			StartProgress();

			try
			{
				var threads = new List<Thread>();
				// Here progress counts the selected names.
				_maxProgress = SelectedDomainControllers.Count;
				_currentProgress = 1;
				foreach (var domainController in SelectedDomainControllers)
				{
					var name = domainController;
					// A selected name must equal a discovered controller's Name exactly
					// (case-sensitive ==). If there is no match, Find returns null, the next line
					// throws, and the catch below turns that into an error dialog.
					var info = DomainControllers.Find(di => di.Name == name);
					info.SentinelState = InstallingStateName;
					var thread = new Thread(InstallOnServer);
					threads.Add(thread);
					thread.Start(info);
				}
				foreach (var thread in threads)
				{
					thread.Join();
				}
			}
			catch (Exception ex)
			{
				if (Tracer.Enabled)
				{
					Tracer.Log(ex);
				}
				SetupAssistant.ViewModel.VMServices.DisplayError(ex, "Error installing sentinel");
			}

			EndProgress();

			Tracer.LogExit();
		}

		private void InstallOnServer(object domainControllerInfo)
		{
			Tracer.LogEntrance(domainControllerInfo);

			var info = domainControllerInfo as DomainControllerInfo;
			try
			{
				var arch = Sentinel.GetServerArchitecture(new ComputerIdentity(info.Name));
				// Any architecture other than x64 gets the x86 package.
				var packageName = arch == ServerArchitecture.x64
				                  	? SentinelPackageName64
				                  	: SentinelPackageName32;
				// The log path is on the target controller's disk, because msiexec runs there.
				const string logName = @"c:\CaltafenPasswordPolicySentinelSetup.log";
				var command = string.Format(CultureInfo.InvariantCulture, InstallCommand, ShareName, packageName, logName);
				// These are the arguments of Win32_Process.Create in order: command line, working
				// directory, startup information, and the process id, which InvokeMethod fills
				// into arg[3] on return.
				object[] arg = {command, null, null, 0};

				if (Tracer.Enabled)
				{
					Tracer.Log("Starting command: " + arg[0]);
				}
				var managementClass = Sentinel.GetWmiClass("Win32_Process", new ComputerIdentity(info.Name));
				var result = (uint) managementClass.InvokeMethod("Create", arg);

				// Create returns 0 on success; any other code is shown as "Error n" for that
				// server.
				if (result == 0)
				{
					var processId = int.Parse(arg[3].ToString(), CultureInfo.InvariantCulture);
					var timeOutSeconds = 0;
					// Polls the remote process once a second, and any exception from the lookup is
					// taken to mean the process has ended. The counter passes 300 after about five
					// minutes, which marks a timeout and skips the verification below.
					while (true)
					{
						try
						{
							System.Diagnostics.Process.GetProcessById(processId, info.Name);
						}
						catch
						{
							break;
						}
						Thread.Sleep(1000);
						if (++timeOutSeconds > 300)
						{
							info.SentinelState = "Installation timed out";
							break;
						}
					}
					if (timeOutSeconds <= 300)
					{
						// Reuses the Validate check to read the version now installed; a matching
						// version is turned into the reboot-required status, since the command
						// suppressed the reboot.
						CheckInstallationOnServer(info);
						if (info.SentinelState == InstalledStateName)
						{
							info.SentinelState = InstalledRebootStateName;
						}
					}
				}
				else
				{
					info.SentinelState = string.Format("Error {0}", result);
				}
			}
			catch (Exception ex)
			{
				// Any failure, WMI connection errors included, becomes the status text of this
				// server only, and the other threads carry on.
				info.SentinelState = "Error " + ex.Message;
			}

			UpdateProgress();

			Tracer.LogExit();
		}
	}
}
