/*
 * Reads one or more MSI packages named by a step's properties, compares each package's version
 * with what Windows Installer reports as installed, and installs the packages in sequence. The
 * constructor runs Initialize, which fills _msiInformations with an upgrade code, version, product
 * name and MsiManager for each package found. ValidateInstalledVersions and InstallMsiPackages
 * both walk that collection in the same order. Validation writes the step's StatusMessage and the
 * bindable InstalledVersion. Installation builds MSI command-line properties from the step's
 * output properties and returns a combined success text.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalnovik.Diagnostics;
using Dalnovik.DependencyManagement;
using Dalnovik.Identity;
using Dalnovik.Setup.Msi;

namespace Dalnovik.SetupAssistant.Model
{
	internal class MsiInstallerStepHelper : NotifyObjectBase
	{
		/// <summary>
		/// Supplies the configuration properties and receives status text and the command-allowed
		/// flag.
		/// </summary>
		private readonly StepBase _stepBase;

		private Version _installedVersion;
		private Collection<MsiInformation> _msiInformations;
		/// <summary>
		/// Holds the version of the first package read, for display.
		/// </summary>
		private Version _versionToInstall;

		public MsiInstallerStepHelper(StepBase stepBase)
		{
			try
			{
				Tracer.LogEntrance();

				_stepBase = stepBase;
				Initialize();
			}
			finally
			{
				Diagnostics.Tracer.LogExit();
			}
		}

		public Version InstalledVersion
		{
			get { return _installedVersion; }
			set
			{
				if (value != _installedVersion)
				{
					_installedVersion = value;
					OnPropertyChanged("InstalledVersion");
					// IsInstalled is derived from InstalledVersion, so bindings are told about
					// both.
					OnPropertyChanged("IsInstalled");
				}
			}
		}

		public Version VersionToInstall
		{
			get { return _versionToInstall; }
			set
			{
				if (value != _versionToInstall)
				{
					_versionToInstall = value;
					OnPropertyChanged("VersionToInstall");
				}
			}
		}
		public bool IsInstalled
		{
			get { return InstalledVersion != null && InstalledVersion != new Version(0, 0, 0, 0); }
		}

		public string InstallMsiPackages()
		{
			string msiProperties = GetMsiProperties();
			var traceMsiParameters = _stepBase.GetProperty<bool>("TraceMsiParameters", false);

			string uiLevel = _stepBase.GetProperty("UiLevel", string.Empty);

			MsiGuiLevel msiUserInterfaceLevel;
			if (uiLevel != string.Empty)
			{
				// Enum.Parse is case-sensitive here and throws ArgumentException when UiLevel does
				// not name an MsiGuiLevel member.
				msiUserInterfaceLevel = (MsiGuiLevel)Enum.Parse(typeof(MsiGuiLevel), uiLevel);
			}
			else
			{
				// With no UiLevel set, the installer UI is suppressed whenever the assistant
				// itself is not visible.
				msiUserInterfaceLevel = ViewModel.VMServices.IsVisible ? MsiGuiLevel.Unspecified : MsiGuiLevel.None;
			}


			var result = new StringBuilder();

			// Packages install in collection order; the first failure throws out of the loop, so
			// later packages are not attempted and the accumulated text is not returned.
			foreach (var msiInformation in _msiInformations)
			{
				try
				{
					msiInformation.Manager.InstallMsiPackage(msiProperties, traceMsiParameters, msiUserInterfaceLevel);

					// Puts a line break only between entries, so two successes give "A has been
					// successfully installed." and "B has been successfully installed." on
					// separate lines with no trailing newline.
					if (result.Length > 0)
					{
						result.AppendLine();
					}

					result.Append(msiInformation.ProductName + " has been successfully installed.");
				}
				catch (Win32Exception x)
				{
					// These two installer return codes count as success; the package is reported
					// with an added reboot notice.
					if (x.NativeErrorCode == 3010 || x.NativeErrorCode == 1641)
					{
						if (result.Length > 0)
						{
							result.AppendLine();
						}

						// Success: Reboot required
						result.Append(msiInformation.ProductName + " has been successfully installed. A reboot is required.");
					}
					else
					{
						// An exception thrown inside this catch leaves the try statement, so the
						// following catch (Exception) clause does not wrap it a second time.
						throw new WindowsInstallerException(
							string.Format(CultureInfo.InvariantCulture, "An error occurred when installing {0}. ({1})", msiInformation.ProductName, x.ErrorCode),
							x);
					}
				}
				catch (Exception x)
				{
					throw new WindowsInstallerException(
						string.Format(
							CultureInfo.InvariantCulture,
							"An error occurred when installing {0}.",
							msiInformation.ProductName),
						x);
				}
			}

			return result.ToString();
		}

		public bool ValidateInstalledVersions()
		{
			Tracer.LogEntrance();

			// Clearing both first keeps a previous run's status and version from surviving this
			// one.
			_stepBase.StatusMessage = string.Empty;
			InstalledVersion = null;

			if (_msiInformations == null)
			{
				throw new InvalidOperationException();
			}

			// Without this reset, a package found installed earlier but removed since would still
			// count as installed.
			ResetMsiInformationInstallState();

			foreach (var msiInformation in _msiInformations)
			{
				// Only the first related product for the upgrade code is read; further matches are
				// ignored.
				var upgradeCodes = WindowsInstallerProduct.FindRelatedProducts(msiInformation.UpgradeCode);

				var installedVersion = new Version(0, 0, 0, 0);
				try
				{
					if (upgradeCodes.Any())
					{
						var windowsInstallerProduct = new WindowsInstallerProduct(upgradeCodes.First());
						installedVersion = new Version(windowsInstallerProduct.ProductVersion);

						// InstalledVersion reflects the first package found installed, not later
						// packages.
						if (InstalledVersion == null)
						{
							InstalledVersion = installedVersion;
						}
					}
				}
				catch (Win32Exception x)
				{
					if (x.NativeErrorCode == 1605 || x.NativeErrorCode == 1608) // This action is only valid for products that are currently installed || The property is unknown to this product
					{
						if (Tracer.Enabled) { Tracer.Log("The product is not installed  only advertised, the version will be set to 0.0.0.0, error code is  '{0}'.", x.NativeErrorCode.ToString(CultureInfo.InvariantCulture)); }
					}
					else
					{
						throw;
					}
				}

				if (installedVersion == msiInformation.VersionToInstall)
				{
					// The MSI is installed
					msiInformation.IsInstalled = true;
					_stepBase.StatusMessage = string.Format(CultureInfo.InvariantCulture, _stepBase.SuccessText, installedVersion);
				}
				else if (installedVersion.ToString() == "0.0.0.0")
				{
					// Install required
					_stepBase.StatusMessage = string.Format(CultureInfo.InvariantCulture, _stepBase.RequiresAttentionText, msiInformation.VersionToInstall);
				}
				else if (installedVersion > msiInformation.VersionToInstall)
				{
					// The installed version is newer than the expected version
					_stepBase.StatusMessage = "Newer version detected (" + installedVersion + ")";
				}
				else
				{
					// Upgrade required
					_stepBase.StatusMessage = "Older version detected (" + installedVersion + "). Press Install to upgrade to the latest version.";
				}
			}

			// True only when every package matched its version exactly; an empty collection also
			// yields true.
			return Diagnostics.Tracer.LogExit(_msiInformations.All(a => a.IsInstalled));
		}

		private string GetMsiProperties()
		{
			// Accumulates space-separated NAME="value" pairs, each followed by a trailing space.
			var msiProperties = string.Empty;
			msiProperties += string.Format(CultureInfo.InvariantCulture, "COMPUTERINDOMAIN=\"{0}\" ", SetupComputerIdentity.LocalComputerIsInDomain() ? "1" : "0");

			if (SetupComputerIdentity.LocalComputerIsInDomain())
			{
				msiProperties += string.Format(CultureInfo.InvariantCulture, "COMPUTERDOMAIN=\"{0}\" ", DomainIdentity.FromCurrentComputer().DnsName);
			}

			foreach (var outputProperty in _stepBase.OutputProperties)
			{
				string propertyId = outputProperty.Id;
				string value = outputProperty.Value;

				// An output property without its own value takes the value of another step's
				// property through the parent.
				if (string.IsNullOrEmpty(value))
				{
					value = _stepBase.Parent.GetPropertyValue(outputProperty.StepPath, outputProperty.PropertyName);
				}

				// Escape quotes '"' within the propertyValue
				msiProperties += string.Format(CultureInfo.InvariantCulture, "{0}=\"{1}\" ", propertyId, value.Replace("\"", "\"\""));
			}

			return msiProperties;
		}

		private void Initialize()
		{
			Tracer.LogEntrance();

			// Runs once, from the constructor; a second call would find the collection already
			// set.
			if (_msiInformations != null)
			{
				throw new InvalidOperationException();
			}

			VersionToInstall = null;

			// The architecture's string form is substituted for {0} in MsiPackageName, so
			// "Agent_{0}.msi,Tools_{0}.msi" names one file per comma-separated entry.
			var pa = LocalComputerInformation.ProcessorArchitecture;
			string msiPackageName = _stepBase.GetProperty("MsiPackageName", string.Empty);
			Tracer.Log("MsiPackageName = '{0}'", msiPackageName);
			if (string.IsNullOrEmpty(msiPackageName))
			{
				throw new Exception("MsiPackageName is missing");
			}

			var productRootFolderFormat = _stepBase.GetProperty("ProductRootFolder");
			Tracer.Log("ProductRootFolder = '{0}'", productRootFolderFormat);
			if (string.IsNullOrEmpty(productRootFolderFormat))
			{
				throw new Exception("ProductRootFolder is missing");
			}



			// do string format in case any tag might have been used in the installation xml's
			string packageNames = string.Format(CultureInfo.InvariantCulture, msiPackageName, pa);
			Tracer.Log("packageNames = " + packageNames);
			// The split does not trim, so a space after a comma stays in the file name.
			string[] msiFiles = packageNames.Split(',');
			Tracer.Log(packageNames);
			_msiInformations = new Collection<MsiInformation>();

			foreach (string msiFile in msiFiles)
			{
				var info = new MsiInformation();
				// Path.Combine returns ProductRootFolder alone when it is a rooted path.
				var productDirectory = System.IO.Path.Combine(Settings.ProductsRootFolder, productRootFolderFormat);

				var msiPath = System.IO.Path.Combine(productDirectory, msiFile);
				if (System.IO.File.Exists(msiPath))
				{
					var windowsInstallerPackage = new WindowsInstallerPackage(msiPath);
					try
					{
						info.UpgradeCode = new Guid(windowsInstallerPackage.UpgradeCode);
						info.VersionToInstall = new Version(windowsInstallerPackage.ProductVersion);
						if (VersionToInstall == null)
						{
							// The first package read sets VersionToInstall.
							VersionToInstall = info.VersionToInstall;
						}
						info.ProductName = windowsInstallerPackage.ProductName;
						info.Manager = new MsiManager(msiPath);
					}
					catch (Exception x)
					{
						string message = string.Format(CultureInfo.InvariantCulture, "Could not read Windows installer information from the package '{0}'. Full error message:\n\n{1}", msiFile, x.Message);
						var mx = new Exception(message, x);
						Tracer.LogExit(mx);
						throw mx;
					}
				}
				else
				{
					// The msi file does not exist

					string message = string.Format(CultureInfo.InvariantCulture, "The setup file '{0}' could not be found. The file was expected to be found in the following directory:\n\n{1}", msiFile, productDirectory);
					// A missing file disables the step's command and returns, logging the
					// exception rather than throwing it. Packages listed before the missing file
					// stay in the collection.
					_stepBase.CommandExecutionAllowed = false;

					var mx = new System.IO.FileNotFoundException(message);
					Tracer.LogExit(mx);
					return;
				}

				_msiInformations.Add(info);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Throws InvalidOperationException if Initialize never built the collection.
		/// </summary>
		private void ResetMsiInformationInstallState()
		{
			Tracer.LogEntrance();

			try
			{
				if (_msiInformations == null)
				{
					throw new InvalidOperationException();
				}

				foreach (var msiInformation in _msiInformations)
				{
					msiInformation.IsInstalled = false;
				}
			}
			finally
			{
				Tracer.LogExit();
			}
		}
	}
}
