/*
 * Declares the Win32 enums, structures and imports used to read computer names, change service
 * settings and query installed MSI products, plus domain, SID and account-name calls. Callers pass
 * a StringBuilder with a size the native call updates, check the integer result and raise
 * Win32Exception on failure. Buffers returned by the system are freed with LocalFree or
 * NetApiBufferFree by whoever receives them.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;

#endregion

#pragma warning disable 1591
namespace Dalnovik.SetupAssistant.Model
{
   internal static class NativeMethods
   {

      /// <summary>
      /// Each member is a single distinct bit, so values combine with OR and are tested with AND;
      /// for example Enterprise | Datacenter is 0x82.
      /// </summary>
      [Flags]
      internal enum OperatingSystemTypes
      {
         SmallBusiness = 0x00000001,
         Enterprise = 0x00000002,
         BackOffice = 0x00000004,
         Communications = 0x00000008,
         TerminalServices = 0x00000010,
         SmallBusinessRestricted = 0x00000020,
         EmbeddedNt = 0x00000040,
         Datacenter = 0x00000080,
         SingleUserTs = 0x00000100,
         Personal = 0x00000200,
         Blade = 0x00000400,
         EmbeddedRestricted = 0x00000800,
         SecurityAppliance = 0x00001000,
      }

      /// <summary>
      /// Members take implicit values 0 to 8 in declaration order, so that order must match the
      /// native numbering; ComputerUtilities passes ComputerNameNetBIOS (0) and
      /// ComputerNameDnsFullyQualified (3).
      /// </summary>
      internal enum ComputerNameFormats
      {
         ComputerNameNetBIOS,
         ComputerNameDnsHostName,
         ComputerNameDnsDomain,
         ComputerNameDnsFullyQualified,
         ComputerNamePhysicalNetBIOS,
         ComputerNamePhysicalDnsHostName,
         ComputerNamePhysicalDnsDomain,
         ComputerNamePhysicalDnsFullyQualified,
         ComputerNameMax

      }

      /// <summary>
      /// Values are explicit and not contiguous because they go straight to the secur32 name
      /// functions, so a new member needs its native number, not the next integer.
      /// </summary>
      internal enum ExtendedNameFormat
      {
         NameUnknown = 0,
         NameFullyQualifiedDN = 1,
         NameSamCompatible = 2,
         NameDisplay = 3,
         NameUniqueId = 6,
         NameCanonical = 7,
         NameUserPrincipal = 8,
         NameCanonicalEx = 9,
         NameServicePrincipal = 10,
         NameDnsDomain = 12
      }

      /// <summary>
      /// Each member is a separate bit, but without a Flags attribute ToString shows a combined
      /// value as a plain number.
      /// </summary>
      internal enum DomainTrustType
      {
         InForest = 0x0001,
         DirectOutbound = 0x0002,
         TreeRoot = 0x0004,
         Primary = 0x0008,
         NativeMode = 0x0010,
         DirectInbound = 0x0020
      }

      internal enum DomainModes
      {
         Windows2000Mixed = 0,    // Windows 2000/NT4 DC mix in the domain
         Windows2000Native = 1,   // Native Windows 2000 domain
         Windows2003Interim = 2,  // Windows 2003 mix in the domain
         Windows2003Native = 3,    // Native Windows 2003 domain
         Unknown = 4              // Unknown mode
      }

      /// <summary>
      /// Without StructLayout the struct still marshals sequentially, so field order and widths
      /// define the native layout; szCSDVersion is a fixed 128-character inline buffer, not a
      /// pointer.
      /// </summary>
      internal struct OSVERSIONINFO
      {
         internal int dwOSVersionInfoSize;
         internal int dwMajorVersion;
         internal int dwMinorVersion;
         internal int dwBuildNumber;
         internal int dwPlatformId;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
         internal string szCSDVersion;
         internal short wServicePackMajor;
         internal short wServicePackMinor;
         internal short wSuiteMask;
         internal byte wProductType;
      }

      /// <summary>
      /// Filled by copying from native memory, so field order and widths must match the native
      /// trust record; the names are wide-string pointers, DomainSid is a raw pointer and
      /// DomainGuid is inline.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
#pragma warning disable 649, 168
      internal struct DS_DOMAIN_TRUSTS
      {
         [MarshalAs(UnmanagedType.LPWStr)]
         internal String NetBiosDomainName;
         [MarshalAs(UnmanagedType.LPWStr)]
         internal String DnsDomainName;
         [MarshalAs(UnmanagedType.U4)]
         internal UInt32 Flags;
         [MarshalAs(UnmanagedType.U4)]
         internal UInt32 ParentIndex;
         [MarshalAs(UnmanagedType.U4)]
         internal UInt32 TrustType;
         [MarshalAs(UnmanagedType.U4)]
         internal UInt32 TrustAttributes;
         internal IntPtr DomainSid;
         [MarshalAs(UnmanagedType.Struct)]
         internal Guid DomainGuid;

         /// <summary>
         /// Returns the SID in text form, or null when there is no SID or conversion fails;
         /// DomainSid itself is only read, never freed here.
         /// </summary>
         [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Dalnovik.SetupAssistant.Model.NativeMethods.LocalFree(System.IntPtr)")]
         [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
         internal String SDDLSid
         {
            get
            {
               // A zero pointer means no SID; the SID check compares the full pointer.
               if (DomainSid != IntPtr.Zero)
               {
                  string sidValue;
                  IntPtr pSid;
                  // A nonzero result means success, and pSid then points to a string allocated by
                  // the system.
                  if (ConvertSidToStringSid(DomainSid, out pSid) > 0)
                  {

                     // The text is copied into managed memory before LocalFree, since reading it
                     // after the free would use released memory.
                     sidValue = Marshal.PtrToStringAuto(pSid);
                     LocalFree(pSid);
                     return sidValue;
                  }
                  return null;
               }
               return null;
            }
         }
      }
      #pragma warning restore 649,168

      /// <summary>
      /// Returns nonzero on success; lpnSize is the buffer size in characters going in, and
      /// SetLastError keeps the failure code for Marshal.GetLastWin32Error.
      /// </summary>
      [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi, EntryPoint = "GetUserNameEx")]
      internal static extern int GetUserNameEx(ExtendedNameFormat extendedNameFormat, StringBuilder lpNameBuffer, ref int lpnSize);
      /// <summary>
      /// Same size contract as GetUserNameEx; ComputerUtilities passes a StringBuilder of capacity
      /// 512 with size 512, and a zero return means no name was read.
      /// </summary>
      [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi, EntryPoint = "GetComputerNameEx")]
      internal static extern int GetComputerNameEx(ComputerNameFormats nameType, StringBuilder buffer, ref int size);
      /// <summary>
      /// Returns a Win32 error code, 0 on success, not a boolean; on success pBuf receives a
      /// system-allocated record that must be released with NetApiBufferFree.
      /// </summary>
      [DllImport("netapi32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, EntryPoint = "DsGetDcName")]
      [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "2#")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "0")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "1")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "3")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int DsGetDcName(
          [MarshalAs(UnmanagedType.LPTStr)]
	        string ComputerName,
          [MarshalAs(UnmanagedType.LPTStr)]
	        string DomainName,
          [MarshalAs(UnmanagedType.Struct)]
          ref Guid DomainGuid,
          [MarshalAs(UnmanagedType.LPTStr)]
	        string SiteName,
          uint Flags,
          out IntPtr pBuf);
      /// <summary>
      /// Releases buffers returned through pBuf by DsGetDcName and DsEnumerateDomainTrusts; each
      /// buffer is freed once.
      /// </summary>
      [DllImport("netapi32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, EntryPoint = "NetApiBufferFree")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int NetApiBufferFree(IntPtr buf);
      /// <summary>
      /// CharSet.Auto binds to the wide-character export on current Windows, matching the
      /// StringBuilder; lpnSize is an in/out character count.
      /// </summary>
      [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "1")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int GetComputerObjectName(ExtendedNameFormat nameFormat, StringBuilder lpNameBuffer, ref int lpnSize);
      /// <summary>
      /// Frees memory the system allocated in the SID conversion calls and returns zero when the
      /// free succeeds.
      /// </summary>
      [DllImport("kernel32.dll")]
      [SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable", MessageId = "return")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int LocalFree(IntPtr pHandle);
      [DllImport("advapi32.dll")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int GetLengthSid(IntPtr pSid);
      /// <summary>
      /// Converts an account name from fromFormat to toFormat; nSize is the buffer size in
      /// characters.
      /// </summary>
      [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
      [SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable", MessageId = "return")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal static extern int TranslateName(
          string lpAccountName,
          ExtendedNameFormat fromFormat,
          ExtendedNameFormat toFormat,
          StringBuilder lpTranslatedName,
          ref int nSize);
      /// <summary>
      /// On success pBuf points to dwItems consecutive records laid out as DS_DOMAIN_TRUSTS, and
      /// the whole block is freed with NetApiBufferFree.
      /// </summary>
      [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "0")]
      [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Flags")]
      [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Computer")]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "p")]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Buf")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      private static extern int DsEnumerateDomainTrusts(
         [MarshalAs(UnmanagedType.LPTStr)]
	        string ComputerName,
         [MarshalAs(UnmanagedType.U4)] uint Flags,
         out IntPtr pBuf,
         out uint dwItems);

      /// <summary>
      /// Overload taking the SID as a byte array; the argument type picks it over the IntPtr
      /// declaration for the same export.
      /// </summary>
      [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "str")]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "p")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      private static extern int ConvertSidToStringSid(
      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeConst = 28)] Byte[] pSid,
         out IntPtr strSid);
      [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "str")]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "p")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      private static extern int ConvertSidToStringSid(IntPtr pSid, out IntPtr strSid);
      /// <summary>
      /// Reverse of ConvertSidToStringSid; pSid receives a system-allocated binary SID that is
      /// freed with LocalFree.
      /// </summary>
      [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "str")]
      [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "p")]
      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      private static extern int ConvertStringSidToSid(string strSid, out IntPtr pSid);

      /// <summary>
      /// Returns nonzero on success. EnableService passes ServiceNoChange for type and error
      /// control and null for every string, so only the start type changes;
      /// ServiceStartMode.Automatic arrives as 2. SetLastError lets its parameterless
      /// Win32Exception read the failure code.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi, EntryPoint = "ChangeServiceConfig")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments")]
      [SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable", MessageId = "6")]
      internal static extern int ChangeServiceConfig(SafeHandle hService, uint dwServiceType, uint dwStartType, uint dwErrorControl, [MarshalAs(UnmanagedType.LPTStr)] string lpBinaryPathName, [MarshalAs(UnmanagedType.LPTStr)] string lpLoadOrderGroup, int tagId, [MarshalAs(UnmanagedType.LPTStr)] string lpDependencies, [MarshalAs(UnmanagedType.LPTStr)] string lpServiceStartName, [MarshalAs(UnmanagedType.LPTStr)] string lpPassword, [MarshalAs(UnmanagedType.LPTStr)] string lpDisplayName);

      /// <summary>
      /// Returns 0 on success; GetInstalledProductVersion passes capacity 255 for VersionString and
      /// treats any nonzero result as version 0.0.0.0.
      /// </summary>
      [DllImport("Msi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfo")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "0")]
      [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "1")]
      internal static extern int MsiGetProductInfo(
            [MarshalAs(UnmanagedType.LPTStr)]
            string szProduct,
            [MarshalAs(UnmanagedType.LPTStr)]
            string szProperty,
            StringBuilder lpValueBuf,
            ref int pcchValueBuf);
   }
}
#pragma warning restore 1591
