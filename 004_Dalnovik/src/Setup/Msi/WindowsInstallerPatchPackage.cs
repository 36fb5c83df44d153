using System;
using System.Text;
using System.ComponentModel;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Dalnovik.Diagnostics;
using System.IO;

namespace Dalnovik.Setup.Msi
{
#pragma warning disable 1591
  /// <summary>
  /// Class representing a Windows Patch Package
  /// </summary>
  public class WindowsInstallerPatchPackage
  {
    /// <summary>
    /// This name must stay equal to the one in WindowsInstallerPatch so that both classes share a
    /// single lock.
    /// </summary>
    private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";

    /// <summary>
    /// Instantiates the WindowsInstallerPatchPackage class
    /// </summary>
    /// <param name="pathToPatchPackage">The path to the patch package</param>
    /// <param name="patchGuid">The GUID of the patch</param>
    public WindowsInstallerPatchPackage(string pathToPatchPackage, Guid patchGuid) : this(pathToPatchPackage, patchGuid, Guid.Empty) { }

    /// <summary>
    /// Instantiates the WindowsInstallerPatchPackage class
    /// </summary>
    /// <param name="pathToPatchPackage">The path to the patch package</param>
    /// <param name="patchGuid">The GUID of the patch</param>
    /// <param name="productGuid">The GUID of the product to patch</param>
    public WindowsInstallerPatchPackage(string pathToPatchPackage, Guid patchGuid, Guid productGuid)
    {
      Tracer.LogEntrance();
      this.pathToPatchPackage = pathToPatchPackage;
      this.patchGuid = patchGuid.ToString("B");
      // An empty product GUID is stored as null rather than in braced form.
      this.productGuid = productGuid == Guid.Empty ? null : productGuid.ToString("B");
      Tracer.LogExit();
    }

    /// <summary>
    /// Gets the GUID from the specified patch
    /// </summary>
    /// <param name="pathToPatchPackage">The path to the patch package.</param>
    /// <returns>The GUID of the patch.</returns>
    public static Guid GetPatchGuid(string pathToPatchPackage)
    {
      Tracer.LogEntrance();

      IntPtr summaryInfoHandle = IntPtr.Zero;
      // No explicit database handle is passed, so the summary information is read straight from
      // the package file at the given path. The handle is not closed in this method.
      int result = NativeWindowsInstaller.MsiGetSummaryInformation(0, pathToPatchPackage, 0, ref summaryInfoHandle);
      if(result != 0)
      {
        if(Tracer.Enabled)
          Tracer.Log("An error occurred when calling MsiGetSummaryInformation, error code is '{0}'.", result);

        throw new Win32Exception(result);
      }

      int dataType;
      int value;
      
      System.Runtime.InteropServices.ComTypes.FILETIME filetime;
      
      int datatypeLength = 0;
      // This first call passes a null buffer so that only the length of property 9 is returned in
      // datatypeLength.
      result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(summaryInfoHandle, 9, out dataType, out value, out filetime, null, ref datatypeLength);

      if(result != 0)
      {
        if(Tracer.Enabled)
          Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property length, error code is '{0}'.", result);
	  
        throw new Win32Exception(result);
      }

      // Two characters are added to the reported length before the buffer is created. For example,
      // a reported length of 76 gives a buffer of 78.
      datatypeLength = datatypeLength + 2;

      var propertyBuffer = new StringBuilder(datatypeLength);
      result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(summaryInfoHandle, 9, out dataType, out value, out filetime, propertyBuffer, ref datatypeLength);
      if(result != 0)
      {
        if(Tracer.Enabled)
          Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property, error code is '{0}'.", result);

        throw new Win32Exception(result);
      }

      string allPatchGuids = propertyBuffer.ToString();

      if(Tracer.Enabled)
        Tracer.Log("The following GUIDs was found in the patch: '{0}'", allPatchGuids);

      // The property can hold several braced GUIDs, and the text up to and including the first "}"
      // is taken as the patch GUID.
      string patchGuidString = allPatchGuids.Substring(0, allPatchGuids.IndexOf('}') + 1);

      if(Tracer.Enabled)
        Tracer.Log("The first GUID, representing the patch GUID, is '{0}'", patchGuidString);

      Tracer.LogExit();

      // If the property has no "}", IndexOf gives -1 and an empty string is passed here, which the
      // Guid constructor rejects.
      return new Guid(patchGuidString);
    }

    #region Public properties
    /// <summary>
    /// The path to the Windows Installer patch package
    /// </summary>
    /// <value>Path to the patch package</value>
    public string LocalPackagePath
    {
      get { return GetPatchProperty("LocalPackage"); }
    }
    #endregion

    /// <summary>
	/// Adds a source to the patch package.
	/// </summary>
	/// <param name="pathToAdd">The new source of the patch.</param>
    public void AddSource(string pathToAdd)
    {
      AddSource(pathToAdd, null);
    }

    /// <summary>
	/// Adds a source to the patch package.
	/// </summary>
	/// <param name="pathToAdd">The new source of the patch.</param>
	/// <param name="user">User to add the patch source for.</param>
    public void AddSource(string pathToAdd, WindowsIdentity user)
    {
      Tracer.LogEntrance();

      string userSid;
      MsiInstallContexts installContext;
      // With no user, the source goes into the per-machine context with a null SID. With a user,
      // it goes into the user-managed context under that user's SID.
      if(user == null)
      {
        if(Tracer.Enabled)
          Tracer.Log("The source '{0}' will be added for the computer.", pathToAdd);
	
        userSid = null;
        installContext = MsiInstallContexts.Machine;
      }
      else
      {
        userSid = user.User.Value;
        if(Tracer.Enabled)
          Tracer.Log("The source '{0}' will be added for the the user with the SID '{1}'.", pathToAdd, userSid);

        installContext = MsiInstallContexts.UserManaged;
      }

      // The source type flags are passed here as a raw value.
      const uint patchSourceType = 0x40000001;
      int result = NativeWindowsInstaller.MsiSourceListAddSourceEx(this.patchGuid,
                                                                   userSid,
                                                                   installContext,
                                                                   patchSourceType,
                                                                   pathToAdd,
                                                                   0);

      if (result != 0)
      {
        if(Tracer.Enabled) Tracer.Log("An exception occurred when adding the new source for the patch, error code is '{0}'.", result);

        throw new Win32Exception(result);
      }

      if(Tracer.Enabled) 
        Tracer.Log("Source successfully added");

      // The stored package name is the file name of the package this instance was built with,
      // which may differ from the file name in pathToAdd.
      String packageFileName = Path.GetFileName(pathToPatchPackage);
      if (Tracer.Enabled)
        Tracer.Log("The Patch package file name is '{0}'.", packageFileName);

      // The package name is written only after the source has been added. If adding the source
      // fails, no name is written.
      result = NativeWindowsInstaller.MsiSourceListSetInfo(this.patchGuid,
                                                           userSid,
                                                           installContext,
                                                           0x40000000,
                                                           "PackageName",
                                                           packageFileName);
      if (result != 0)
      {
        if (Tracer.Enabled) Tracer.Log("An exception occurred when adding the package Name for the patch, error code is '{0}'.", result);

        throw new Win32Exception(result);
      }
      
      Tracer.LogExit();
    }

    /// <summary>
    /// Applies the Windows Installer patch to all products.
    /// </summary>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch()
    {
      // Guid.Empty means no product GUID is passed to MsiApplyMultiplePatches, which targets all
      // applicable products.
      ApplyPatch(null, UserInterfaceLevels.None, null, Guid.Empty);
    }

    /// <summary>
    /// Applies the Windows Installer patch to all products.
    /// </summary>
    /// <param name="userInterfaceLevel">The Windows Installer user interface level.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(UserInterfaceLevels userInterfaceLevel)
    {
      ApplyPatch(null, userInterfaceLevel, null, Guid.Empty);
    }

    /// <summary>
    /// Applies the Windows Installer patch to all products.
    /// </summary>
    /// <param name="properties">Additional properties to the standard Windows Installer properites.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(string properties)
    {
      ApplyPatch(null, UserInterfaceLevels.None, properties, Guid.Empty);
    }

    /// <summary>
    /// Applies the Windows Installer patch to all products for the specified user.
    /// </summary>
    /// <param name="targetUser">The user to apply the Windows Installer patch for.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(WindowsIdentity targetUser)
    {
      ApplyPatch(targetUser, UserInterfaceLevels.None, null, Guid.Empty);
    }

    /// <summary>
    /// Applies the Windows Installer patch to all products for the specified user.
    /// </summary>
    /// <param name="targetUser">The user to apply the Windows Installer patch for.</param>
    /// <param name="userInterfaceLevel">The Windows Installer user interface level.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
    {
      ApplyPatch(targetUser, userInterfaceLevel, null, Guid.Empty);
    }

    /// <summary>
    /// Applies the Windows Installer patch to the specified product for the specified user.
    /// </summary>
    /// <param name="targetUser">The user to apply the Windows Installer patch for.</param>
    /// <param name="userInterfaceLevel">The Windows Installer user interface level.</param>
    /// <param name="properties">Additional properties to the standard Windows Installer properites.</param>
    /// <param name="windowsInstallerProductToPatch">The GUID of the Windows Installer product to apply the patch to.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties, Guid windowsInstallerProductToPatch)
    {
      ApplyPatch(targetUser, userInterfaceLevel, properties, windowsInstallerProductToPatch, IntPtr.Zero);
    }
    /// <summary>
    /// Applies the Windows Installer patch to the specified product for the specified user.
    /// </summary>
    /// <param name="targetUser">The user to apply the Windows Installer patch for.</param>
    /// <param name="userInterfaceLevel">The Windows Installer user interface level.</param>
    /// <param name="properties">Additional properties to the standard Windows Installer properites.</param>
    /// <param name="windowsInstallerProductToPatch">The GUID of the Windows Installer product to apply the patch to.</param>
    /// <param name="parentWindow">The handle of a windows that should be parent to the Windows Installer interface.</param>
    /// <remarks>
    /// Any errors applying to a single product will only be logged, only fatal errors will cause the entire operation to fail.
    /// </remarks>
    public void ApplyPatch(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties, Guid windowsInstallerProductToPatch, IntPtr parentWindow)
    {
      Tracer.LogEntrance();

      if(!WindowsInstaller.IsEngineVersion3OrLater())
        throw new WindowsInstallerEngineNotSupportedException(string.Format("Applying patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));

      if(Tracer.Enabled)
        Tracer.Log("Get Windows Installer execution mutex");

      // The same mutex used by WindowsInstallerPatch.Remove is taken here, so applying and
      // removing never overlap.
      Mutex windowsInstallerExecutionMutexObject = new Mutex(false, windowsInstallerExecutionMutex);
	  try
	  {
		windowsInstallerExecutionMutexObject.WaitOne();

		if(Tracer.Enabled)
		  Tracer.Log("Mutex grabbed");

		string productGuid;
		if(windowsInstallerProductToPatch == Guid.Empty)
		{
		  if(Tracer.Enabled)
			Tracer.Log("All products will be patched");

		  // A null product list lets MsiApplyMultiplePatches choose the target products itself.
		  productGuid = null;
		}
		else
		{
		  productGuid = windowsInstallerProductToPatch.ToString("B");
		  if(Tracer.Enabled)
			Tracer.Log("Only the Windows Installer product '{0}' will be patched.", productGuid);
		}

		if(Tracer.Enabled)
		  Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
		// The caller's parent window goes by reference, since the native call may replace it with
		// the prior setting.
		NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

		NativeWindowsInstaller.MsiInstallUiHandler priorMsiUiToken = null;
		bool externalUiSet = false;
		// The handler is a field-holding delegate. It is kept alive until the external UI is
		// restored in the finally block below.
		NativeWindowsInstaller.MsiInstallUiHandler msiUiHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
		int result;
		try
		{
		  try
		  {
			priorMsiUiToken = NativeWindowsInstaller.MsiSetExternalUI(msiUiHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
			externalUiSet = true;
				
			if(Tracer.Enabled)
			  Tracer.Log("Windows Installer messages will be intercepted");
		  }
		  catch
		  {
			if(Tracer.Enabled)
			  Tracer.Log("Could not create the callback");
		  }

		  // Impersonation covers only the native apply call, and Undo runs in the finally block
		  // even if the call throws.
		  WindowsImpersonationContext userImpersonationContext = null;
		  if(targetUser != null)
		  {
			if(Tracer.Enabled)
			  Tracer.Log("Impersonating user '{0}'", targetUser.Name);
			userImpersonationContext = targetUser.Impersonate();
		  }

		  try
		  {
			result = NativeWindowsInstaller.MsiApplyMultiplePatches(this.pathToPatchPackage, productGuid, properties);
				
			if(Tracer.Enabled)
			  Tracer.Log("Return code from MsiApplyMultiplePatches is '{0}'", result);
		  }
		  finally
		  {
			if(userImpersonationContext != null)
			{
			  userImpersonationContext.Undo();

			  if(Tracer.Enabled)
				Tracer.Log("Impersonation revoked");
			}
		  }
		}
		finally
		{
		  if(externalUiSet)
		    NativeWindowsInstaller.MsiSetExternalUI(priorMsiUiToken, MsiInstallLogMode.None, IntPtr.Zero);

		  GC.KeepAlive(msiUiHandler);
		}

		if(Tracer.Enabled)
		  Tracer.Log("Result from MsiApplyMultiplePatches is '{0}'.", result);

		// The result is interpreted only after the previous external UI handler has been restored.
		if(result != 0)
		{
		  switch (result)
		  {
			case 1641: // Restart initiated by the installer
			case 3010: // Patch installed okay, reboot required
			{
			  if(Tracer.Enabled)
				Tracer.Log("The setup requested a reboot to complete");

			  throw new RebootRequiredException("The installation requested a reboot");
			}
			// Code 1642 is given its own message rather than any installer text.
			case 1642: // Patch not applied to any product
			{
			  if(Tracer.Enabled)
				Tracer.Log("There were no installation that could be patched.");

			  throw new Win32Exception(1642, "Caltafen Deploy could not find any installed Windows Installer product to patch.");
			}
			default:
			{
			  if(Tracer.Enabled)
				Tracer.Log("An error occured with the following error code " + result);

			  // Here lastErrorMessage starts as null, so a run with no captured message falls back
			  // to the system text for the code.
			  if(lastErrorMessage == null)
				throw new Win32Exception(result);
			  else
				throw new System.ComponentModel.Win32Exception(result, this.lastErrorMessage);
			}
		  }
		}
	  }
	  finally
      {
		if(windowsInstallerExecutionMutexObject != null)
          windowsInstallerExecutionMutexObject.ReleaseMutex();
	  }

      Tracer.LogExit();
    }
    #region Private members & properties
    private readonly string patchGuid;
    private readonly string pathToPatchPackage;
    /// <summary>
    /// Access is locked because OnExternalUi may set this property from an installer callback while
    /// the calling thread reads it.
    /// </summary>
    private string lastErrorMessage
    {
      set
      {
        lock(this)
          this._lastErrorMessage = value;
      }
      get
      {
        lock(this)
          return this._lastErrorMessage;
      }
    }
	private string _lastErrorMessage = null;
    private string productGuid = null;

    private string GetPatchProperty(string propertyName)
    {
      IntPtr windowHandle = IntPtr.Zero;
      NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref windowHandle);
      StringBuilder buffer;

      int bufferLength = 50;
      int returnCode;

      do
      {
        // The retry buffer sizes run 100, 200, 400 and so on, doubling for as long as
        // MsiGetPatchInfo returns 234.
        bufferLength = bufferLength * 2;

        int value = bufferLength;
        buffer = new StringBuilder(value);
        returnCode = NativeWindowsInstaller.MsiGetPatchInfo(this.patchGuid, propertyName, buffer, ref value);
      }
      while (returnCode == 234);

      // Code 1608 makes LocalPackagePath return null instead of throwing.
      if (returnCode == 1608)
        return null;

      if (returnCode != 0)
        throw new Win32Exception(returnCode);

      return buffer.ToString();
    }
    #endregion

    #region Windows Installer callback
    private int OnExternalUi(IntPtr context, uint messageType, string message)
    {
      // The high byte of messageType selects the message kind, and the low bits are dropped before
      // the switch.
      MsiInstallMessage messageTypeEnumeration = (MsiInstallMessage)(Convert.ToInt64(messageType & 0xFF000000));

      if(Tracer.Enabled)
        Tracer.Log("Windows Installer message {0}", messageTypeEnumeration);

      try
      {
        switch(messageTypeEnumeration)
        {
          case MsiInstallMessage.Error:
          {
            if(Tracer.Enabled)
              Tracer.Log("An error message was recieved with text '{0}'.", message);

            this.lastErrorMessage = message;

            break;
          }
          case MsiInstallMessage.FatalExit:
          {
            if(Tracer.Enabled)
              Tracer.Log("An fatal error message was recieved with text '{0}'.", message);

            this.lastErrorMessage = message;

            break;
          }
        }
      }
      catch(Exception e)
      {
        if(Tracer.Enabled)
          Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", e.Message);
      }

      // Exceptions are logged and swallowed above, and the return value is always 0, so nothing is
      // passed back to the native caller.
      return 0;
    }
    #endregion
  }
#pragma warning restore 1591
}
