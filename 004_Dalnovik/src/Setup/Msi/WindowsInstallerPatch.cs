using System;
using System.Text;
using System.ComponentModel;
using System.Security;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
  /// <summary>
  /// Class representing a Windows Installer Patch
  /// </summary>
  public class WindowsInstallerPatch
  {
    /// <summary>
    /// Both classes use this same mutex name, so patch removal and patch application in any process
    /// on the machine run one at a time.
    /// </summary>
    private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";

    /// <summary>
    /// Creates an instance of the WindowsInstallerPatch class bases on the GUID of the patch.
    /// </summary>
    /// <param name="patchGuid">The GUID of the patch to be handled.</param>
    public WindowsInstallerPatch(Guid patchGuid)
    {
      // The braced "B" form is the GUID string format that the native Windows Installer calls
      // receive.
      this.patchGuid = patchGuid.ToString("B");
      this.productGuid = Guid.Empty.ToString("B");
    }

    /// <summary>
    /// Creates an instance of the WindowsInstallerPatch class bases on the GUID of the patch and of the 
    /// product the patch should be applied on.
    /// </summary>
    /// <param name="patchGuid">The GUID of the patch to be handled.</param>
    /// <param name="productGuid">The GUID of the product the Windows Installer patch should be applied on.</param>
    public WindowsInstallerPatch(string patchGuid, string productGuid)
    {
      this.patchGuid = patchGuid;
    }

    /// <summary>
    /// Creates an instance of the WindowsInstallerPatch class bases on the GUID of the patch and of the 
    /// product the patch should be applied on.
    /// </summary>
    /// <param name="patchGuid">The GUID of the patch to be handled.</param>
    /// <param name="productGuid">The GUID of the product the Windows Installer patch should be applied on.</param>
    public WindowsInstallerPatch(Guid patchGuid, Guid productGuid)
    {
      this.patchGuid = patchGuid.ToString("B");
      this.productGuid = productGuid.ToString("B");
    }

    /// <summary>
    /// Removes all applied instances of the Windows Installer patch.
    /// </summary>
    public void Remove()
    {
      Remove(Guid.Empty, UserInterfaceLevels.None, null);
    }

    /// <summary>
    /// Removes the specified product
    /// </summary>
    /// <param name="windowsInstallerProduct">The Windows Installer product GUID.</param>
    /// <param name="userInterfaceLevel">The user interface level to use during the operation.</param>
    public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel)
    {
      Remove(windowsInstallerProduct, userInterfaceLevel, null);
    }

    /// <summary>
    /// Removes the specified product
    /// </summary>
    /// <param name="windowsInstallerProduct">The Windows Installer product GUID.</param>
    /// <param name="userInterfaceLevel">The user interface level to use during the operation.</param>
    /// <param name="windowsInstallerParameters">The Windows Installer parameters to use instead of the default.</param>
    public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel, string windowsInstallerParameters)
    {
      Remove(windowsInstallerProduct, userInterfaceLevel, windowsInstallerParameters, IntPtr.Zero);
    }

    /// <summary>
    /// Removes all applied instances of the Windows Installer patch.
    /// </summary>
    /// <param name="windowsInstallerProduct">The Windows Installer product GUID.</param>
    /// <param name="userInterfaceLevel">The user interface level to use during the operation.</param>
    /// <param name="windowsInstallerParameters">The Windows Installer parameters to use instead of the default.</param>
    /// <param name="parentWindow">The parent window for the Windows Installer user interface window.</param>
    public void Remove(Guid windowsInstallerProduct, UserInterfaceLevels userInterfaceLevel, string windowsInstallerParameters, IntPtr parentWindow)
    {
      Tracer.LogEntrance();

      // The check runs before the mutex is taken, so an unsupported engine fails without blocking
      // other installer runs.
      if(!WindowsInstaller.IsEngineVersion3OrLater())
        throw new WindowsInstallerEngineNotSupportedException(string.Format("Removing patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));

      if (Tracer.Enabled)
        Tracer.Log("Get Windows Installer execution mutex");

      // The mutex is created unowned. WaitOne then blocks without a timeout until every other
      // holder of this name has released it.
      Mutex windowsInstallerExecutionMutexObject = new Mutex(false, windowsInstallerExecutionMutex);
	  try
	  {
		windowsInstallerExecutionMutexObject.WaitOne();

		if(Tracer.Enabled)
		  Tracer.Log("Mutex grabbed");

		if(Tracer.Enabled)
		  Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
		// The internal UI level is process-wide installer state, so it is set only while the mutex
		// is held.
		NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

		NativeWindowsInstaller.MsiInstallUiHandler priorMsiUiToken = null;
		bool msiUiHandlerRegistered = false;
		// The delegate is kept in a local and passed to GC.KeepAlive in the finally block, so
		// native code can still call it while the removal runs.
		NativeWindowsInstaller.MsiInstallUiHandler msiUiHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
		int result = 0;
		try
		{
		  try
		  {
			// Only error and fatal-exit messages are routed to OnExternalUi. If registration
			// fails, the removal still runs and errors surface only as codes.
			priorMsiUiToken = NativeWindowsInstaller.MsiSetExternalUI(msiUiHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
			msiUiHandlerRegistered = true;

			if(Tracer.Enabled)
			  Tracer.Log("Windows Installer messages will be intercepted");
		  }
		  catch
		  {
			if(Tracer.Enabled)
			  Tracer.Log("Could not create the callback");
		  }

		  // An empty product GUID means every installed product is checked, and the patch is
		  // removed from each one it is applied to.
		  if(windowsInstallerProduct == Guid.Empty)
		  {
			if(Tracer.Enabled)
			  Tracer.Log("Remove the patch from all packages on the computer.");

			foreach(string product in WindowsInstallerProduct.GetAllInstalledApplications())
			{
			  WindowsInstallerProduct products = new WindowsInstallerProduct(new Guid(product));
			  bool patchIsApplied = products.PatchIsApplied(new Guid(patchGuid));
			  if(Tracer.Enabled)
				Tracer.Log("Patch is applied to '{0}': '{1}', it will now be removed.", products.ProductName, patchIsApplied);
	
			  if(patchIsApplied)
			  {
				// The loop stops at the first failing result, so later products keep the patch. The
				// reboot code 3010 is kept as the result but does not stop the loop.
				int removeResult = NativeWindowsInstaller.MsiRemovePatches(patchGuid, product, InstallTypes.SingleInstance, windowsInstallerParameters);
				if(removeResult != NativeWindowsInstaller.ERROR_SUCCESS)
				  result = removeResult;
				if(result != 0 && result != NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED)
				  break;
			  }
			}
		  }
		  else
		  {
			WindowsInstallerProduct product = new WindowsInstallerProduct(windowsInstallerProduct);
			bool patchIsApplied = product.PatchIsApplied(new Guid(patchGuid));
			if(Tracer.Enabled)
			  Tracer.Log("Patch is applied to '{0}': '{1}'.", product.ProductName, patchIsApplied);

			if(patchIsApplied)
			  result = NativeWindowsInstaller.MsiRemovePatches(patchGuid, windowsInstallerProduct.ToString("B"), InstallTypes.SingleInstance, windowsInstallerParameters);
		  }
		}
		finally
		{
		  // The previous handler, or none, is put back only if registration succeeded.
		  if(msiUiHandlerRegistered)
		    NativeWindowsInstaller.MsiSetExternalUI(priorMsiUiToken, MsiInstallLogMode.None, IntPtr.Zero);

		  GC.KeepAlive(msiUiHandler);
		}

		if(result != 0)
		{
		  // 1641 and 3010 are the reboot codes also used in
		  // WindowsInstallerPatchPackage.ApplyPatch. They are reported as RebootRequiredException,
		  // not as a failure code.
		  if(result == 1641 || result == 3010)
		  {
			if(Tracer.Enabled)
			  Tracer.Log("The setup requested a reboot to complete");

			throw new RebootRequiredException("The installation requested a reboot");
		  }

		  if(Tracer.Enabled)
			Tracer.Log("An error occurred during installation with the error code '{0}'", result.ToString());

		  // The text captured by OnExternalUi becomes the exception message. It starts as an empty
		  // string, so the message-taking constructor is used even when no message arrived.
		  if(lastErrorMessage == null)
			throw new Win32Exception(result);
		  else
			throw new System.ComponentModel.Win32Exception(result, this.lastErrorMessage);
		}
	  }
	  finally
      {
		// The mutex is released even when the removal throws, so later installer runs are not
		// blocked.
		if(windowsInstallerExecutionMutexObject != null)
          windowsInstallerExecutionMutexObject.ReleaseMutex();
	  }
      Tracer.LogExit();
    }

    #region Windows Installer callback
    /// <summary>
    /// Windows Installer calls this for each intercepted message. Returning 0 leaves the message to
    /// be handled by the installer's own processing.
    /// </summary>
    private int OnExternalUi(IntPtr context, uint messageType, string message)
    {
      // The message type is carried in the top byte of messageType, and the lower bits are masked
      // off before comparing.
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

            // Only the last error or fatal message is kept. An earlier message is overwritten.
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

      // Exceptions are logged and swallowed here so that none propagate back into the native
      // caller.
      return 0;
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// The path to the patch package.
    /// </summary>
    /// <value>The path to the patch package.</value>
    public string LocalPackagePath
    {
      get { return GetPatchProperty("LocalPackage"); }
    }
    #endregion

    #region Private methods
    private string GetPatchProperty(string propertyName)
    {
      IntPtr windowHandle = IntPtr.Zero;
      // The UI level is forced to none because this is a query. Unlike Remove, the change is made
      // without holding the mutex.
      NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref windowHandle);
	  
      StringBuilder buffer;
      
      int bufferLength = 50;
      int returnCode;

      do
      {
        // The buffer starts at 100 and doubles on each retry of code 234, giving 100, 200, 400 and
        // so on.
        bufferLength = bufferLength * 2;

        int value = bufferLength;
        buffer = new StringBuilder(value);
        returnCode = NativeWindowsInstaller.MsiGetPatchInfo(this.patchGuid, propertyName, buffer, ref value);
      }
      while(returnCode == 234);

      // Code 1608 is returned as null instead of throwing.
      if (returnCode == 1608)
        return null;

      if(returnCode != 0)
        throw new Win32Exception(returnCode);

      return buffer.ToString();
    }
    #endregion

    #region Private members
    private readonly string patchGuid;
    /// <summary>
    /// This field is assigned only by the Guid-based constructors. The string constructor leaves it
    /// null.
    /// </summary>
    private string productGuid = null;
    private string lastErrorMessage = "";
    #endregion
  }
}
