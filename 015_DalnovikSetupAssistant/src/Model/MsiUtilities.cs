#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Text;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model;

#endregion

#pragma warning disable 1591
namespace Dalnovik.SetupAssistant.Model
{
   /// <summary>
   /// Utilitie class for working with msis.
   /// </summary>
   [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
   [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
   public static class MsiUtilities
   {
      #region Public methods

      /// <summary>
      /// Installs an msi package.
      /// </summary>
      /// <param name="packageFile">Msi file.</param>
      public
         static
         void
         InstallMsiPackage(string packageFile)
      {
         Tracer.LogEntrance(packageFile);
         // Passes false so msiProperties are not traced; the package path is still logged on
         // entrance.
         InstallMsiPackage(packageFile, string.Empty, false);
         Tracer.LogExit();
      }

      /// <summary>
      /// Installs an msi package.
      /// </summary>
      /// <param name="packageFile">Msi file.</param>
      /// <param name="msiProperties">Properties to send to msi.</param>
      public
         static
         void
         InstallMsiPackage(string packageFile, string msiProperties)
      {
         InstallMsiPackage(packageFile, msiProperties, true);
      }

      /// <summary>
      /// Installs an msi package.
      /// </summary>
      /// <param name="packageFile">Msi file.</param>
      /// <param name="msiProperties">Properties to send to msi.</param>
      /// <param name="traceParameters">
      /// If true, parameters will
      /// sent to logging trace,
      /// </param>
      public
         static
         void
         InstallMsiPackage(string packageFile, string msiProperties, bool traceParameters)
      {
         InstallMsiPackage(packageFile, msiProperties, traceParameters, false);
      }

      /// <summary>
      /// Installs an msi package.
      /// </summary>
      /// <param name="packageFile">Msi file.</param>
      /// <param name="msiProperties">Properties to send to msi.</param>
      /// <param name="traceParameters">
      /// If true, parameters will
      /// sent to logging trace,
      /// </param>
      /// <param name="displayGui">Whether to display gui or not.</param>
      public
         static
         void
         InstallMsiPackage(string packageFile, string msiProperties, bool traceParameters, bool displayGui)
      {
         if (traceParameters)
         {
            Tracer.LogEntrance(packageFile, msiProperties, displayGui);
         }
         else
         {
            Tracer.LogEntrance();
         }

         // Checked first so a missing package is logged to the event log and reported with its
         // path, rather than failing inside msiexec.
         if (!File.Exists(packageFile))
         {
            FileNotFoundException e = new FileNotFoundException("Msi package file not found.", packageFile);
            Logger.LogExceptionToEventLog(e, "Error occured when installing msi package.");
            Tracer.LogExit(e);
            throw e;
         }

         // msiexec is started directly from the system folder; the working directory is the
         // package folder so relative paths in the package resolve there.
         ProcessStartInfo psi = new ProcessStartInfo
         {
             UseShellExecute = false,
             WorkingDirectory = Path.GetDirectoryName(packageFile),
             FileName = Environment.ExpandEnvironmentVariables(@"%windir%\system32\msiexec.exe")
         };

         string displayParameter = string.Empty;
         if (!displayGui)
         {
            // With no GUI, /qr runs the install with reduced UI.
            displayParameter = "/qr";
         }

         // ALLUSERS=1 gives a per-machine install; msiProperties are inserted as they are, so
         // values with spaces must already be quoted. Example: /i "C:\p\a.msi" ALLUSERS=1 X=1 /qr.
         psi.Arguments = string.Format(
            CultureInfo.InvariantCulture,
            @"/i ""{0}"" ALLUSERS=1 {1} {2}",
            Path.GetFullPath(packageFile),
            msiProperties,
            displayParameter);

         if (traceParameters)
            Tracer.Log("Starting process with file name '{0}', arguments '{1}'", psi.FileName, psi.Arguments);
         else
            Tracer.Log("Starting process with file name '{0}'", psi.FileName);

#pragma warning disable 436
         Process process = new Process { StartInfo = psi };
         process.Start();
         
         // Blocks until msiexec ends, with no timeout.
         process.WaitForExit();

         int returnValue = process.ExitCode;

         // Any nonzero msiexec exit code is treated as failure, so codes such as a pending restart
         // also throw.
         if (returnValue != 0)
         {
            Win32Exception e = new Win32Exception(returnValue);
            Logger.LogExceptionToEventLog(e, "Error occured when installing msi package." +
               (traceParameters ? " Arguments = " + psi.Arguments : string.Empty));
            Tracer.LogExit(e);
            throw e;
         }
#pragma warning restore 436

         Tracer.LogExit();
      }

      /// <summary>
      /// Installs an exe file.
      /// </summary>
      /// <param name="filePath">Path to file.</param>
      /// <param name="parameters">Parameters in command line</param>
      /// <returns>Process id for new process.</returns>
      public static int InstallExeFile(string filePath, string parameters)
      {
         Tracer.LogEntrance(filePath, parameters);
         ProcessStartInfo psi = new ProcessStartInfo
             {
                 UseShellExecute = true,
                 WorkingDirectory = Path.GetDirectoryName(filePath),
                 FileName = filePath,
                 Arguments = parameters
             };

         int returnValue;
         // Does not wait for the program; only its process id is returned, and Close releases the
         // handle without ending the process.
         using (Process process = new Process())
         {
            process.StartInfo = psi;
            process.Start();
            returnValue = process.Id;
            process.Close();
         }
         Tracer.LogExit(returnValue);
         return returnValue;
      }

      /// <summary>
      /// Gets the product version for an installed product.
      /// </summary>
      /// <param name="guid">Product ProductCode.</param>
      /// <returns>Version of product, or 0.0.0.0 if not installed.</returns>
      public static Version GetInstalledProductVersion(string guid)
      {
         Tracer.Log(guid);
         // Buffer length in characters; MsiGetProductInfo updates it through ref.
         int capacity = 255;
         StringBuilder sb = new StringBuilder(capacity);
         int returnValue = NativeMethods.MsiGetProductInfo(guid, "VersionString", sb, ref capacity);
         Tracer.Log("Result from MsiGetProductInfo is {0}", returnValue.ToString(CultureInfo.InvariantCulture));
         // Any nonzero result, such as an unknown product or a too small buffer, gives version
         // 0.0.0.0.
         string version = returnValue == 0 ? sb.ToString() : "0.0.0.0";
         // Throws if the returned version string is not in a form Version accepts.
         Version ver = new Version(version);
         Tracer.LogExit(ver);
         return ver;
      }

      #endregion
   }
}
#pragma warning restore 1591
