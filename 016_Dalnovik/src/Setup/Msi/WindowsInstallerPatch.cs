using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Security.Principal;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
	/// <summary>
	/// This class wraps the Windows Installer and its patch removal function.
	/// 
	/// <para>Create an instance with the GUID of the patch and call Remove() to remove the patch from
	/// one or all installed Windows Installer products. The read-only property LocalPackagePath gives
	/// the path of the locally cached patch package.</para>
	/// </summary>
	public class WindowsInstallerPatch
	{
		/// <summary>
		/// A string that is passed to the Win32-method CreateMutex to identify this mutex, and to retrieved the mutex inside
		/// Windows Installer Custom Actions.
		/// </summary>
		/// <remarks>This constants value needs to be the same in both this library and Caltafen Deploy Console</remarks>
		private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";

		/// <summary>
		/// The Guid of the patch, always required.
		/// </summary>
		private readonly string patchGuid;

		/// <summary>
		/// The Guid of the product, might be empty. If empty, MSI will apply the patch to all
		/// product that it fits.
		/// </summary>
		private string productGuid;

		/// <summary>
		/// Error message of the last error
		/// </summary>
		private string lastErrorMessage = String.Empty;

		#region -- Constructors --

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerPatch"/> class.
		/// </summary>
		/// <param name="patchGuid">The patch GUID.</param>
		public WindowsInstallerPatch(Guid patchGuid)
		{
			// The "B" format gives the braced form, e.g. {0a1b...}, which is the string form
			// passed to the Windows Installer calls below.
			this.patchGuid = patchGuid.ToString("B");
			// Guid.Empty is kept as a braced zero GUID here rather than null; only Remove's own
			// argument decides whether all products are targeted.
			this.productGuid = Guid.Empty.ToString("B");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerPatch"/> class.
		/// </summary>
		/// <param name="patchGuid">The patch GUID.</param>
		/// <param name="productGuid">The product GUID.</param>
		public WindowsInstallerPatch(string patchGuid, string productGuid)
		{
			// productGuid stays unset on this path, so the field is null for instances built from
			// strings.
			this.patchGuid = patchGuid;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerPatch"/> class.
		/// </summary>
		/// <param name="patchGuid">The patch GUID.</param>
		/// <param name="productGuid">The product GUID.</param>
		public WindowsInstallerPatch(Guid patchGuid, Guid productGuid)
		{
			this.patchGuid = patchGuid.ToString("B");
			this.productGuid = productGuid.ToString("B");
		}
		#endregion

		#region -- Public Functions --
		/// <summary>
		/// Deinstalls the patch from all Windows Installer products on the computer, without any user interface.
		/// </summary>
		/// <remarks>
		/// This method is just a shortcut for the method with no product guid defined, no user interface
		/// and no parameters.
		/// </remarks>
		public void Remove()
		{
			// An empty product Guid means the patch is removed from every installed product it is
			// applied to.
			this.Remove(Guid.Empty, UserInterfaceLevels.None, null);
		}

		/// <summary>
		/// Deinstalls the patch from the specified Windows Installer product.
		/// </summary>
		/// <param name="windowsInstallerProduct">The windows installer product.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		/// <remarks>
		/// This method is just a shortcut for the method without parameters to pass to Windows Installer.
		/// </remarks>
		public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel)
		{
			this.Remove(windowsInstallerProduct, userInterfaceLevel, null);
		}

		/// <summary>
		/// Deinstalls the patch from the specified Windows Installer product.
		/// </summary>
		/// <param name="windowsInstallerProduct">The windows installer product.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		/// <param name="windowsInstallerParameters">Parameters to pass to Windows Installer</param>
		/// <remarks>
		/// This method is just a shortcut for the method without a parent window.
		/// </remarks>
		public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel, string windowsInstallerParameters)
		{
			this.Remove(windowsInstallerProduct, userInterfaceLevel, windowsInstallerParameters, IntPtr.Zero);
		}

		/// <summary>
		/// Deinstalls the patch from the specified Windows Installer product, or from all products
		/// if the product is an empty Guid.
		/// </summary>
		/// <param name="windowsInstallerProduct">The windows installer product.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		/// <param name="windowsInstallerParameters">Parameters to pass to Windows Installer</param>
		/// <param name="parentWindow">Handle of the parent window</param>
		public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel, string windowsInstallerParameters, IntPtr parentWindow)
		{
			Tracer.LogEntrance();

			// Patch removal by MsiRemovePatches needs engine 3.0 or later, so the check runs
			// before the mutex is taken.
			if (!WindowsInstaller.IsEngineVersion3OrLater())
				throw new WindowsInstallerEngineNotSupportedException(string.Format("Removing patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));

			if (Tracer.Enabled)
				Tracer.Log("Get Windows Installer execution mutex");
			// The named mutex is shared with other processes using the same name, so only one of
			// them drives Windows Installer at a time.
			Mutex mutex = new Mutex(false, windowsInstallerExecutionMutex);
			try
			{
				// WaitOne has no timeout and blocks until any other holder releases the mutex.
				mutex.WaitOne();
				if (Tracer.Enabled)
					Tracer.Log("Mutex grabbed");

				if (Tracer.Enabled)
					Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
				// The UI level is process-wide installer state and stays set after this method
				// returns.
				NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

				//Use a handle to prevent garbage collector to remove the callback.
				NativeWindowsInstaller.MsiInstallUiHandler orgHandler = null;
				bool handlerSet = false;
				// The delegate is held in a local and kept alive below, because native code calls
				// it and would fault if it were collected mid-install.
				NativeWindowsInstaller.MsiInstallUiHandler callback = OnExternalUi;
				int result;
				try
				{
					try
					{
						// Only FatalExit and Error messages are routed to the callback, which is
						// all OnExternalUi records; a failure here is logged and removal goes on
						// without captured messages.
						orgHandler = NativeWindowsInstaller.MsiSetExternalUI(callback, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
						handlerSet = true;
						if (Tracer.Enabled)
							Tracer.Log("Windows Installer messages will be intercepted");
					}
					catch
					{
						if (Tracer.Enabled)
							Tracer.Log("Could not create the callback");
					}

					//If the windowsInstallerProduct is an empty Guid, that means that we want to
					//remove the patch from all installations on the target system
					result = 0;
					// An empty Guid selects the all-products path; any other value targets that
					// one product.
					if (windowsInstallerProduct == Guid.Empty)
					{
						if (Tracer.Enabled)
							Tracer.Log("Remove the patch from all packages on the computer.");
						// Every installed product is checked, and the patch is removed only where
						// it is applied, so products without it are skipped without a call.
						string[] allProducts = WindowsInstallerProduct.GetAllInstalledApplications(null).ToArray();
						foreach (string product in allProducts)
						{
							WindowsInstallerProduct installerProduct = new WindowsInstallerProduct(new Guid(product));
							bool applied = installerProduct.PatchIsApplied(new Guid(this.patchGuid), null);
							if (Tracer.Enabled)
								Tracer.Log("Patch is applied to '{0}': '{1}', it will now be removed.", installerProduct.ProductName, applied);
							if (applied)
							{
								int removeResult = NativeWindowsInstaller.MsiRemovePatches(this.patchGuid, product, InstallTypes.SingleInstance, windowsInstallerParameters);
								if (removeResult != NativeWindowsInstaller.ERROR_SUCCESS)
									result = removeResult;
								// The first failing removal stops the loop and its code is
								// reported; products after it are left untouched.
								if (result != 0 && result != NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED)
									break;
							}
						}
					}
					else
					{
						//There is a specific Windows Installer product to remove the patch from
						WindowsInstallerProduct installerProduct = new WindowsInstallerProduct(windowsInstallerProduct);
						bool applied = installerProduct.PatchIsApplied(new Guid(this.patchGuid), null);
						if (Tracer.Enabled)
							Tracer.Log("Patch is applied to '{0}': '{1}'.", installerProduct.ProductName, applied);
						// When the patch is not applied, result stays 0 and the method ends as a
						// success.
						if (applied)
							result = NativeWindowsInstaller.MsiRemovePatches(this.patchGuid, windowsInstallerProduct.ToString("B"), InstallTypes.SingleInstance, windowsInstallerParameters);
					}
				}
				finally
				{
					// The previous handler, even a null one, is put back only when the swap
					// succeeded, so a failed MsiSetExternalUI call leaves nothing to restore.
					if (handlerSet)
						NativeWindowsInstaller.MsiSetExternalUI(orgHandler, MsiInstallLogMode.None, IntPtr.Zero);
					GC.KeepAlive(callback);
				}

				//Error handling
				switch (result)
				{
					// Both reboot codes mean the removal itself succeeded, but the caller is told
					// through RebootRequiredException.
					case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
					case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
						if (Tracer.Enabled)
							Tracer.Log("The setup requested a reboot to complete");
						throw new RebootRequiredException("The installation requested a reboot");
					case NativeWindowsInstaller.ERROR_SUCCESS:
						break;
					default:
						if (Tracer.Enabled)
							Tracer.Log("An error occurred during installation with the error code '{0}'", result.ToString());
						// The text captured by the callback is attached when present; otherwise
						// Win32Exception supplies the system message for the code.
						if (string.IsNullOrEmpty(lastErrorMessage))
							throw new Win32Exception(result);
						throw new Win32Exception(result, lastErrorMessage);
				}
			}
			finally
			{
				if (mutex != null)
				{
					// Release runs on every path, including the throws above, so the mutex is
					// never left held by this thread.
					mutex.ReleaseMutex();
				}
			}

			Tracer.LogExit();
		}
		#endregion

		#region -- Callback methods --
		/// <summary>
		/// Called when the Windows Installer have information to process, this method is not a connection but can be used
		/// to monitor message from the installer.
		/// <remarks>This method is a callback method called from external sources.</remarks>
		/// </summary>
		/// <param name="context">The context supplied to the Windows Installer API call that causes the Windows Installer to send this message to the external user interface handler.</param>
		/// <param name="messageType">The message type of the information sent, as defined by the <see cref="MsiInstallMessage"/> enumeration.</param>
		/// <param name="message">The message being sent to the handler.</param>
		/// <returns>Always 0.</returns>
		private int OnExternalUi(IntPtr context, uint messageType, string message)
		{
			// Only the top byte carries the message type; the lower bits hold flags such as
			// buttons and icons and are masked off.
			MsiInstallMessage type = (MsiInstallMessage)(messageType & (uint)0xff000000);
			if (Tracer.Enabled)
				Tracer.Log("Windows Installer message {0}", type);
			try
			{
				switch (type)
				{
					case MsiInstallMessage.Error:
						if (Tracer.Enabled)
							Tracer.Log("An error message was recieved with text '{0}'.", message);
						// Later Error or FatalExit messages overwrite earlier ones, so only the
						// last one is reported.
						this.lastErrorMessage = message;
						break;
					case MsiInstallMessage.FatalExit:
						if (Tracer.Enabled)
							Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
						this.lastErrorMessage = message;
						break;
				}
			}
			catch (Exception e)
			{
				if (Tracer.Enabled)
					Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", e.Message);
			}
			// Returning 0 lets Windows Installer handle the message itself as well.
			return 0;
		}
		#endregion

		#region -- Properties --
		/// <summary>
		/// Get the local package path on the external system for a specified patch.
		/// </summary>
		/// <returns>The path (including the name of the file) of the MSP package for the patch.</returns>
		public string LocalPackagePath
		{
			get { return GetPatchProperty("LocalPackage"); }
		}
		#endregion

		#region -- Private methods -
		/// <summary>
		/// Retrieves information about system-published patches.
		/// </summary>
		/// <param name="propertyName">The name of the property about the patch.</param>
		/// <remarks>Reimplemented here and not used from Msi library, to avoid dependencies.</remarks>
		private string GetPatchProperty(string propertyName)
		{
			IntPtr hwnd = IntPtr.Zero;
			// UI is turned off so the query never shows a dialog; this also resets the
			// process-wide level.
			NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref hwnd);
			int sizeofBuffer = 50;
			int useSizNeneeded;
			StringBuilder returnString;
			int returnCode;
			do
			{
				// The buffer doubles each pass: 100, 200, 400 characters, and so on, until the
				// value fits.
				sizeofBuffer *= 2;
				useSizNeneeded = sizeofBuffer;
				returnString = new StringBuilder(useSizNeneeded);
				returnCode = NativeWindowsInstaller.MsiGetPatchInfo(patchGuid, propertyName, returnString, ref useSizNeneeded);
			} while (returnCode == NativeWindowsInstaller.ERROR_MORE_DATA);
			// A patch not known to this computer gives null rather than an exception.
			if (returnCode == NativeWindowsInstaller.ERROR_UNKNOWN_PATCH)
				return null;
			if (returnCode != NativeWindowsInstaller.ERROR_SUCCESS)
				throw new Win32Exception(returnCode);
			return returnString.ToString();
		}
		#endregion
	}
}
