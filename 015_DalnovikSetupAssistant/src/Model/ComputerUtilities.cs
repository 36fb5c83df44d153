#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;
using System.ServiceProcess;
using Dalnovik.Diagnostics;

#endregion

#pragma warning disable 1591
namespace Dalnovik.SetupAssistant.Model
{
   /// <summary>
   /// Contains utility methods for various computer actions.
   /// </summary>
   public static class ComputerUtilities
   {
      #region Constants

      /// <summary>
      /// Registry key names under the NDP key, joined to that path by IsDotNetFrameworkInstalled;
      /// 2.0 needs the full build number because that is how its key is named.
      /// </summary>
      public const string DotNetFramework20 = "v2.0.50727";
      public const string DotNetFramework30 = "v3.0";
      public const string DotNetFramework35 = "v3.5";
      /// <summary>
      /// Passed to ChangeServiceConfig for each numeric setting that should keep its current value,
      /// so only the start type is altered.
      /// </summary>
      private const uint ServiceNoChange = 0xFFFFFFFFU;

      #endregion

      #region Public properties

      /// <summary>
      /// Gets a value indicating whether .NET Framework 2.0 is installed.
      /// </summary>
      /// <returns>True if installed, otherwise false.</returns>
      public static bool NetFramework20IsInstalled
      {
         get
         {
            Tracer.LogEntrance();

            // The key is only tested for null and never disposed; its presence alone counts as
            // installed, with no service pack check.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(
               @"Software\Microsoft\NET Framework Setup\NDP\" + DotNetFramework20);
            bool returnValue = key != null;

            Tracer.LogExit(returnValue);
            return returnValue;
         }
      }

      /// <summary>
      /// Gets the netbios name for the local computer.
      /// </summary>
      public static string NetBiosName
      {
         get
         {
            Tracer.LogEntrance();

            // Capacity in characters, passed by ref so GetComputerNameEx can report the length it
            // wrote or the size it needed.
            int capacity = 512;
            StringBuilder sb = new StringBuilder(capacity);
            int returnValue = NativeMethods.GetComputerNameEx(NativeMethods.ComputerNameFormats.ComputerNameNetBIOS, sb,
                                                              ref capacity);
            // GetComputerNameEx returns zero on failure; the error code is not read from the last
            // Win32 error here, so the exception carries the zero return value.
            if (returnValue == 0)
            {
               throw new Win32Exception(returnValue);
            }

            string name = sb.ToString();

            Tracer.LogExit(name);
            return name;
         }
      }

      /// <summary>
      /// Gets the fully qualified domain name for the local computer.
      /// </summary>
      public static string GetLocalComputerFqdn
      {
         get
         {
            Tracer.LogEntrance();

            int capacity = 512;
            StringBuilder sb = new StringBuilder(capacity);
            // Same call as NetBiosName but with the DNS fully qualified format, so the result
            // includes the domain suffix when the computer has one.
            int returnValue = NativeMethods.GetComputerNameEx(
               NativeMethods.ComputerNameFormats.ComputerNameDnsFullyQualified, sb, ref capacity);
            if (returnValue == 0)
            {
               Win32Exception e = new Win32Exception(returnValue);
               Tracer.LogExit(e);
               throw e;
            }

            string fqdn = sb.ToString();

            Tracer.LogExit(fqdn);
            return fqdn;
         }
      }

      #endregion

      /// <summary>
      /// Change a Windows service settings.
      /// </summary>
      /// <param name="serviceName">Service name.</param>
      /// <param name="startMode">Start mode, e.g. auto.</param>
      public static void EnableService(string serviceName, ServiceStartMode startMode)
      {
         Tracer.LogEntrance(serviceName, startMode);
         ServiceController controller = new ServiceController(serviceName);

         // The ServiceStartMode values are cast straight to the native start type; every other
         // numeric setting and every string passed as null is left unchanged.
         if (NativeMethods.ChangeServiceConfig(controller.ServiceHandle, ServiceNoChange, (uint)startMode, ServiceNoChange, null,
            null, 0, null, null, null, null) == 0)
         {
            // The parameterless constructor takes the last Win32 error, which SetLastError on the
            // import keeps for this call.
            Win32Exception e = new Win32Exception();
            Tracer.LogExit(e);
            throw e;
         }
         Tracer.LogExit();
      }

      /// <summary>
      /// Checks if .NET framework is installed.
      /// </summary>
      /// <param name="version">Version of .NET, e.g. 3.0.</param>
      /// <returns>True if installed.</returns>
      public static bool IsDotNetFrameworkInstalled(string version)
      {
         // Passes "0" so that any installed service pack, or none, meets the minimum.
         return IsDotNetFrameworkInstalled(version, "0");
      }

      /// <summary>
      /// Checks if .NET framework is installed.
      /// </summary>
      /// <param name="version">Version of .NET, e.g. 3.0.</param>
      /// <returns>True if installed.</returns>
      public static bool IsDotNetFrameworkInstalled(string version, string servicePackVersion)
      {
         Tracer.LogEntrance(version);
         RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\" + version);
         bool returnValue = false;
         // An empty or null service pack skips the SP check and only tests that the key exists.
         if (string.IsNullOrEmpty(servicePackVersion))
         {
            returnValue = key != null;
         }
         else if (key != null)
         {
            // A missing SP value counts as 0; the cast assumes the value is stored as a DWORD.
            int installedServicePack = (int)key.GetValue("SP", 0);
            // servicePackVersion must be a whole number, or int.Parse throws; for example "1"
            // needs SP 1 or later.
            if (installedServicePack >=
                int.Parse(servicePackVersion, CultureInfo.InvariantCulture))
            {
               returnValue = true;
            }
         }
         Tracer.LogExit(returnValue);
         return returnValue;
      }

      /// <summary>
      /// Starts a service and waits for it to become running.
      /// </summary>
      /// <param name="serviceName">Service name.</param>
      public static void StartService(string serviceName)
      {
         Tracer.LogEntrance(serviceName);
         ServiceController controller = new ServiceController(serviceName);

         // Any status other than Running, including StartPending, leads to a Start call.
         if (controller.Status != ServiceControllerStatus.Running)
         {
            Tracer.Log("Service is stopped, it will be started.");
            controller.Start();

            Tracer.Log("Start request sent, waiting up to one minute for service to start.");
            // Throws System.ServiceProcess.TimeoutException if the service is not running within
            // one minute.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            Tracer.Log("Done waiting, service started!");
         }
         else
         {
            Tracer.Log("Service already running");
         }
         Tracer.LogExit();
      }

      /// <summary>
      /// Checks if a service exists.
      /// </summary>
      /// <param name="serviceName">Name of service, not display name.</param>
      /// <returns>True if it exists.</returns>
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static bool ServiceExists(string serviceName)
      {
         Tracer.LogEntrance(serviceName);
         foreach (ServiceController controller in ServiceController.GetServices())
         {
            // Service names are compared without regard to case, so "w3svc" matches "W3SVC".
            if (String.Compare(controller.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase) == 0)
            {
               Tracer.LogExit(true);
               return true;
            }
         }
         Tracer.LogExit(false);
         return false;
      }
   }
}
#pragma warning restore 1591
