using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalnovik.Setup.Msi
{
	/// <summary>
	/// This class wraps the Windows Installer and its patch setup functions.
	/// </summary>
	public class WindowsInstallerPatchPackage
	{
		/// <summary>
		/// A string that is passed to the Win32-method CreateMutex to identify this mutex, and to retrieved the mutex inside
		/// Windows Installer Custom Actions.
		/// </summary>
		/// <remarks>This constants value needs to be the same in both this library and Caltafen Deploy Console</remarks>
		private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";

		/// <summary>
		/// Summary information property holding the patch GUIDs of an MSP package.
		/// </summary>
		private const int PatchGuidsSummaryProperty = 9;

		/// <summary>
		/// Source list code identifying a patch.
		/// </summary>
		private const int MsiCodePatch = 0x40000000;

		/// <summary>
		/// Source list type for a network source.
		/// </summary>
		private const uint MsiSourceTypeNetwork = 0x1;

		/// <summary>
		/// Error code returned when no installed product could be patched.
		/// </summary>
		private const int ErrorPatchTargetNotFound = 1642;

		/// <summary>
		/// The Guid of the patch, always required.
		/// </summary>
		private readonly string patchGuid;

		/// <summary>
		/// Path of the patch package, always required.
		/// </summary>
		private readonly string pathToPatchPackage;

		/// <summary>
		/// Last error message recorded.
		/// </summary>
		private string _lastErrorMessage;

		/// <summary>
		/// The Guid of the product, might be empty. If empty, MSI will apply the patch to all
		/// product that it fits.
		/// </summary>
		private string productGuid;

		#region -- Constructors --
		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerPatchPackage"/> class.
		/// </summary>
		/// <param name="pathToPatchPackage">The path to patch package.</param>
		/// <param name="patchGuid">The patch GUID.</param>
		public WindowsInstallerPatchPackage(string pathToPatchPackage, Guid patchGuid) : this(pathToPatchPackage, patchGuid, Guid.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerPatchPackage"/> class.
		/// </summary>
		/// <param name="pathToPatchPackage">The path to patch package.</param>
		/// <param name="patchGuid">The patch GUID.</param>
		/// <param name="productGuid">The product GUID.</param>
		public WindowsInstallerPatchPackage(string pathToPatchPackage, Guid patchGuid, Guid productGuid)
		{
			// Tracing the constructor marks when an instance is created for a given package.
			Tracer.LogEntrance();
			this.pathToPatchPackage = pathToPatchPackage;
			this.patchGuid = patchGuid.ToString("B");
			// An empty product Guid is stored as null, which the installer reads as all applicable
			// products.
			this.productGuid = productGuid == Guid.Empty ? null : productGuid.ToString("B");
			Tracer.LogExit();
		}
		#endregion

		#region -- Static functions --
		/// <summary>
		/// Gets the patch GUID from an MSP package. Uses the MsiGetSummaryInformation Win32 method to
		/// retrieve the GUID.
		/// </summary>
		/// <param name="pathToPatchPackage">The path to patch package.</param>
		/// <returns>The GUID of the patch.</returns>
		public static Guid GetPatchGuid(string pathToPatchPackage)
		{
			Tracer.LogEntrance();

			IntPtr hDatabase = IntPtr.Zero;
			int maxPropertySize = 0;

			//Open the database
			int errorCode = NativeWindowsInstaller.MsiGetSummaryInformation(
				0,
				pathToPatchPackage,
				0,
				ref hDatabase
			);
			if (errorCode != NativeWindowsInstaller.ERROR_SUCCESS)
			{
				if (Tracer.Enabled)
					Tracer.Log("An error occurred when calling MsiGetSummaryInformation, error code is '{0}'.", errorCode);
				throw new Win32Exception(errorCode);
			}

			//First call with null value, intended to the retrieve the length of the property
			int datatype;
			int value;
			System.Runtime.InteropServices.ComTypes.FILETIME lpft;
			// A null buffer makes this call report only the needed length, in characters without
			// the terminator.
			errorCode = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
				hDatabase,
				PatchGuidsSummaryProperty,
				out datatype, out value, out lpft, null, ref maxPropertySize);
			if (errorCode != NativeWindowsInstaller.ERROR_SUCCESS)
			{
				if (Tracer.Enabled)
					Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property length, error code is '{0}'.", errorCode);
				throw new Win32Exception(errorCode);
			}

			//Big enough, we will have null terminated string.
			maxPropertySize += 2;

			//Second call that actually returns the guid
			StringBuilder actualPatchGuid = new StringBuilder(maxPropertySize);
			errorCode = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
				hDatabase,
				PatchGuidsSummaryProperty,
				out datatype, out value, out lpft, actualPatchGuid, ref maxPropertySize);
			if (errorCode != NativeWindowsInstaller.ERROR_SUCCESS)
			{
				if (Tracer.Enabled)
					Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property, error code is '{0}'.", errorCode);
				throw new Win32Exception(errorCode);
			}

			//There might be several GUIDs in the returned value
			string strSummaryInformation = actualPatchGuid.ToString();
			if (Tracer.Enabled)
				Tracer.Log("The following GUIDs was found in the patch: '{0}'", strSummaryInformation);
			// Property 9 may list several GUIDs one after another; everything up to and including
			// the first closing brace is the patch's own GUID. Without a brace, IndexOf gives -1
			// and the substring is empty, which the Guid constructor rejects.
			string strPatchGuid = strSummaryInformation.Substring(0, strSummaryInformation.IndexOf('}') + 1);
			if (Tracer.Enabled)
				Tracer.Log("The first GUID, representing the patch GUID, is '{0}'", strPatchGuid);

			Tracer.LogExit();
			return new Guid(strPatchGuid);
		}
		#endregion

		#region -- Public functions --
		/// <summary>
		/// Adds the patch source to the computers source list. This method can't be called
		/// before the patch is delivered and applied.
		/// </summary>
		/// <param name="pathToAdd">The path to add.</param>
		public void AddSource(string pathToAdd)
		{
			AddSource(pathToAdd, null);
		}

		/// <summary>
		/// Adds the patch source for the specified user to the computers source list. This method
		/// can't be called before the patch is delivered and applied.
		/// </summary>
		/// <param name="pathToAdd">The path to add.</param>
		/// <param name="user">The user.</param>
		public void AddSource(string pathToAdd, WindowsIdentity user)
		{
			Tracer.LogEntrance();

			string userSID;
			MsiInstallContexts context;
			// Without a user the source is registered machine-wide; with a user it goes into that
			// user's managed context, keyed by the SID.
			if (user == null)
			{
				if (Tracer.Enabled)
					Tracer.Log("The source '{0}' will be added for the computer.", pathToAdd);
				userSID = null;
				context = MsiInstallContexts.Machine;
			}
			else
			{
				userSID = user.User.Value;
				if (Tracer.Enabled)
					Tracer.Log("The source '{0}' will be added for the the user with the SID '{1}'.", pathToAdd, userSID);
				context = MsiInstallContexts.UserManaged;
			}

			int errorCode = NativeWindowsInstaller.MsiSourceListAddSourceEx(
				this.patchGuid,
				userSID,
				context,
				(uint)MsiCodePatch | MsiSourceTypeNetwork,
				pathToAdd,
				0
			);
			if (errorCode != NativeWindowsInstaller.ERROR_SUCCESS)
			{
				if (Tracer.Enabled)
					Tracer.Log("An exception occurred when adding the new source for the patch, error code is '{0}'.", errorCode);
				throw new Win32Exception(errorCode);
			}
			if (Tracer.Enabled)
				Tracer.Log("Source successfully added");

			//Set the package name to comply with MS standard
			string patchName = System.IO.Path.GetFileName(this.pathToPatchPackage);
			if (Tracer.Enabled)
				Tracer.Log("The Patch package file name is '{0}'.", patchName);
			// PackageName has to match the file name in the source, otherwise the installer cannot
			// find the package there when the source is used later.
			errorCode = NativeWindowsInstaller.MsiSourceListSetInfo(
				this.patchGuid,
				userSID,
				context,
				MsiCodePatch,
				"PackageName",
				patchName
			);
			if (errorCode != NativeWindowsInstaller.ERROR_SUCCESS)
			{
				if (Tracer.Enabled)
					Tracer.Log("An exception occurred when adding the package Name for the patch, error code is '{0}'.", errorCode);
				throw new Win32Exception(errorCode);
			}

			Tracer.LogExit();
		}
		#endregion

		#region -- Public Functions - Apply patch --

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// possibles in the system.
		/// </summary>
		public void ApplyPatch()
		{
			this.ApplyPatch(null, UserInterfaceLevels.None, null, Guid.Empty);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// possibles in the system.
		/// </summary>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		public void ApplyPatch(UserInterfaceLevels userInterfaceLevel)
		{
			this.ApplyPatch(null, userInterfaceLevel, null, Guid.Empty);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// possibles in the system.
		/// </summary>
		/// <param name="properties">List of properties to pass to the installer.</param>
		public void ApplyPatch(string properties)
		{
			this.ApplyPatch(null, UserInterfaceLevels.None, properties, Guid.Empty);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// for the specified user
		/// </summary>
		/// <param name="targetUser">The target user for which the patch is applied.</param>
		public void ApplyPatch(WindowsIdentity targetUser)
		{
			this.ApplyPatch(targetUser, UserInterfaceLevels.None, null, Guid.Empty);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// for the specified user
		/// </summary>
		/// <param name="targetUser">The target user for which the patch is applied.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
		{
			this.ApplyPatch(targetUser, userInterfaceLevel, null, Guid.Empty);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// for the specified user
		/// </summary>
		/// <param name="targetUser">The target user for which the patch is applied.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		/// <param name="properties">List of properties to pass to the installer.</param>
		/// <param name="windowsInstallerProductToPatch">Windows Installer product to patch</param>
		public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties, Guid windowsInstallerProductToPatch)
		{
			ApplyPatch(targetUser, userInterfaceLevel, properties, windowsInstallerProductToPatch, IntPtr.Zero);
		}

		/// <summary>
		/// Applies the specified patch to the target system. The patch will be applied to all procducts
		/// for the specified user
		/// </summary>
		/// <param name="targetUser">The target user for which the patch is applied.</param>
		/// <param name="userInterfaceLevel">The user interface level.</param>
		/// <param name="properties">List of properties to pass to the installer.</param>
		/// <param name="windowsInstallerProductToPatch">Windows Installer product to patch</param>
		/// <param name="parentWindow">Handle of the parent window, if any.</param>
		public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties, Guid windowsInstallerProductToPatch, IntPtr parentWindow)
		{
			Tracer.LogEntrance();

			// Applying patches through MsiApplyMultiplePatches needs engine 3.0 or later.
			if (!WindowsInstaller.IsEngineVersion3OrLater())
				throw new WindowsInstallerEngineNotSupportedException(string.Format("Applying patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));

			//Get windows installer mutex
			if (Tracer.Enabled)
				Tracer.Log("Get Windows Installer execution mutex");
			// The same mutex name as in WindowsInstallerPatch serializes patch application and
			// removal across processes.
			Mutex mutex = new Mutex(false, windowsInstallerExecutionMutex);
			try
			{
				mutex.WaitOne();
				if (Tracer.Enabled)
					Tracer.Log("Mutex grabbed");

				//Get the product to patch
				string productToPatch;
				if (windowsInstallerProductToPatch == Guid.Empty)
				{
					if (Tracer.Enabled)
						Tracer.Log("All products will be patched");
					// A null product code lets the installer patch every installed product the
					// package applies to.
					productToPatch = null;
				}
				else
				{
					productToPatch = windowsInstallerProductToPatch.ToString("B");
					if (Tracer.Enabled)
						Tracer.Log("Only the Windows Installer product '{0}' will be patched.", productToPatch);
				}

				if (Tracer.Enabled)
					Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
				// Setting the internal UI changes process-wide state that stays after the call.
				NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

				//Use a handle to prevent garbage collector to remove the callback.
				NativeWindowsInstaller.MsiInstallUiHandler orgHandler = null;
				bool handlerInstalled = false;
				// The delegate is held in a local and kept alive below, so native code never calls
				// a collected delegate.
				NativeWindowsInstaller.MsiInstallUiHandler callback = OnExternalUi;
				WindowsImpersonationContext impersonationContext;
				int result;
				try
				{
					try
					{
						orgHandler = NativeWindowsInstaller.MsiSetExternalUI(callback, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
						handlerInstalled = true;
						if (Tracer.Enabled)
							Tracer.Log("Windows Installer messages will be intercepted");
					}
					catch
					{
						if (Tracer.Enabled)
							Tracer.Log("Could not create the callback");
					}

					// Impersonation starts after the handler is installed, so only the apply call
					// runs as the target user.
					impersonationContext = null;
					if (targetUser != null)
					{
						if (Tracer.Enabled)
							Tracer.Log("Impersonating user '{0}'", targetUser.Name);
						// Impersonate changes the identity of the current thread; the finally
						// block below reverts it even if the apply call throws.
						impersonationContext = targetUser.Impersonate();
					}
					try
					{
						// One package path is passed, so only this patch is applied even though
						// the API accepts a list.
						result = NativeWindowsInstaller.MsiApplyMultiplePatches(this.pathToPatchPackage, productToPatch, properties);
						if (Tracer.Enabled)
							Tracer.Log("Return code from MsiApplyMultiplePatches is '{0}'", result);
					}
					finally
					{
						if (impersonationContext != null)
						{
							impersonationContext.Undo();
							if (Tracer.Enabled)
								Tracer.Log("Impersonation revoked");
						}
					}
				}
				finally
				{
					// The old handler is restored only when installing the new one succeeded.
					if (handlerInstalled)
						NativeWindowsInstaller.MsiSetExternalUI(orgHandler, MsiInstallLogMode.None, IntPtr.Zero);
					GC.KeepAlive(callback);
				}

				if (Tracer.Enabled)
					Tracer.Log("Result from MsiApplyMultiplePatches is '{0}'.", result);

				//Error handling
				switch (result)
				{
					case NativeWindowsInstaller.ERROR_SUCCESS:
						break;
					case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
					case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
						if (Tracer.Enabled)
							Tracer.Log("The setup requested a reboot to complete");
						throw new RebootRequiredException("The installation requested a reboot");
					// 1642 means no installed product matched the patch; it gets its own message
					// instead of the generic installer text.
					case ErrorPatchTargetNotFound:
						if (Tracer.Enabled)
							Tracer.Log("There were no installation that could be patched.");
						throw new Win32Exception(ErrorPatchTargetNotFound, "Caltafen Deploy could not find any installed Windows Installer product to patch.");
					default:
						if (Tracer.Enabled)
							Tracer.Log("An error occured with the following error code " + result);
						// Null means no error message arrived during this run or any earlier one,
						// since the field is never cleared.
						if (lastErrorMessage == null)
							throw new Win32Exception(result);
						throw new Win32Exception(result, lastErrorMessage);
				}
			}
			finally
			{
				if (mutex != null)
				{
					// Release runs on every path, so the mutex is freed after both success and
					// failure.
					mutex.ReleaseMutex();
				}
			}

			Tracer.LogExit();
		}
		#endregion

		#region -- Synchronized error message --
		/// <summary>
		/// Gets or sets the last error message.
		/// </summary>
		/// <value>The last error message.</value>
		private string lastErrorMessage
		{
			get
			{
				// The callback may be called on another thread than the caller, so reads and
				// writes of the message are taken under the instance lock.
				lock (this)
				{
					return _lastErrorMessage;
				}
			}
			set
			{
				lock (this)
				{
					_lastErrorMessage = value;
				}
			}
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
			NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref hwnd);
			int sizeofBuffer = 50;
			int useSizNeneeded;
			StringBuilder returnString;
			int returnCode;
			do
			{
				sizeofBuffer *= 2;
				useSizNeneeded = sizeofBuffer;
				returnString = new StringBuilder(useSizNeneeded);
				// On ERROR_MORE_DATA the loop ignores the size reported back and just doubles the
				// buffer again.
				returnCode = NativeWindowsInstaller.MsiGetPatchInfo(patchGuid, propertyName, returnString, ref useSizNeneeded);
			} while (returnCode == NativeWindowsInstaller.ERROR_MORE_DATA);
			// An unknown patch gives null, so LocalPackagePath is null when the patch is not
			// registered here.
			if (returnCode == NativeWindowsInstaller.ERROR_UNKNOWN_PATCH)
				return null;
			if (returnCode != NativeWindowsInstaller.ERROR_SUCCESS)
				throw new Win32Exception(returnCode);
			return returnString.ToString();
		}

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
			// The message type sits in the top byte; the masked lower bits hold flags.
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
						// Only the last Error or FatalExit text is kept, and it goes through the
						// locked property.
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
			// Returning 0 leaves the message for Windows Installer to handle as well.
			return 0;
		}
		#endregion
	}
}
