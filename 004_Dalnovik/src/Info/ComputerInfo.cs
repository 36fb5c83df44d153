/*
 * Reports the running Windows edition name and service-pack major number by calling the kernel32
 * GetVersionEx function. Each public method builds its own struct, sets its size field, makes the
 * call and reads the filled fields, so nothing is shared between calls. GetOperatingSystemName
 * turns major and minor version, product type and suite-mask bits into one public name constant,
 * leaving an empty string for versions it does not handle.
 */
using System;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Info
{
    public class ComputerInfo
    {
        /// <summary>
        /// These are the names GetOperatingSystemName can return; AnyOS is not returned by either
        /// method here.
        /// </summary>
        public const string Windows2000Professional = "Windows 2000 Professional";
        public const string Windows2000Server = "Windows 2000 Server";
        public const string Windows2000AdvancedServer = "Windows 2000 Advanced Server";
        public const string Windows2000DatacenterServer = "Windows 2000 Datacenter Server";
        public const string WindowsXPProfessional = "Windows XP Professional";
        public const string WindowsServer2003StandardEdition = "Windows Server 2003, Standard Edition";
        public const string WindowsServer2003EnterpriseEdition = "Windows Server 2003, Enterprise Edition";
        public const string WindowsServer2003DatacenterEdition = "Windows Server 2003, Datacenter Edition";
        public const string WindowsServer2003WebEdition = "Windows Server 2003, Web Edition";
        public const string WindowsVista = "Windows Vista";
        public const string WindowsServer2008StandardEdition = "Windows Server 2008, Standard Edition";
        public const string WindowsServer2008EnterpriseEdition = "Windows Server 2008, Enterprise Edition";
        public const string WindowsServer2008DatacenterEdition = "Windows Server 2008, Datacenter Edition";
        public const string AnyOS = "(Any)";

        [DllImport("kernel32.Dll")]
        private static extern short GetVersionEx(ref OSVERSIONINFO o);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order when marshalled, so the native
        /// call writes each value into the matching field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFO
        {
            public int    dwOSVersionInfoSize;
            public int    dwMajorVersion;
            public int    dwMinorVersion;
            public int    dwBuildNumber;
            public int    dwPlatformId;
		    /// <summary>
		    /// ByValTStr with SizeConst 128 marshals the string as an inline 128-character buffer
		    /// within the struct, not as a pointer.
		    /// </summary>
		    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]
            public string szCSDVersion; // maintenance string
            public Int16  wServicePackMajor;
            public Int16  wServicePackMinor;
            public Int16  wSuiteMask;
            public byte   wProductType;
            public byte   wReserved;
        }

        /// <summary>
        /// These bit flags are tested against wSuiteMask. Several can be set at once, so the order
        /// of the checks below decides which edition name wins.
        /// </summary>
        [Flags]
        private enum OperatingSystemTypes 
        {
            SmallBusiness			= 0x00000001,
            Enterprise				= 0x00000002,
            BackOffice				= 0x00000004,
            Communications			= 0x00000008,
            TerminalServices		= 0x00000010,
            SmallBusinessRestricted = 0x00000020,
            EmbeddedNt				= 0x00000040,
            Datacenter				= 0x00000080,
            SingleUserTs			= 0x00000100,
            Personal				= 0x00000200,
            Blade					= 0x00000400,
            EmbeddedRestricted		= 0x00000800,
            SecurityAppliance		= 0x00001000,
        }

        /// <summary>
        /// Returns an edition name, or an empty string when the version is not covered, for example
        /// major 6 minor 1 or major 10.
        /// </summary>
        public static string GetOperatingSystemName()
        {
            Tracer.LogEntrance();
            string operatingSystem = "";
            OSVERSIONINFO os;
            os = new OSVERSIONINFO();
            // The size field must be set before the call so the native function can tell which
            // structure layout it was given.
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
    	    
		    GetVersionEx(ref os);
            OperatingSystemTypes opSystemType = (OperatingSystemTypes)os.wSuiteMask;

            //these numbers can be found at the msdn
            switch(os.dwMajorVersion)
            {
                // Major version 5 uses this table; a minor version not listed
                // leaves the name empty.
                case 5:
                    switch(os.dwMinorVersion)
                    {
                        case 0:
                            // Product type 1 gives Windows 2000 Professional; any other value
                            // picks a server edition from the suite mask.
                            if(os.wProductType == 1)
							{
								operatingSystem = Windows2000Professional;
							}
							else
							{
								// Enterprise is tested before Datacenter here, so a mask holding
								// both bits, 0x82, yields Advanced Server.
								if((opSystemType & OperatingSystemTypes.Enterprise)==OperatingSystemTypes.Enterprise)
									operatingSystem = Windows2000AdvancedServer;
								else if((opSystemType & OperatingSystemTypes.Datacenter)==OperatingSystemTypes.Datacenter)
									operatingSystem = Windows2000DatacenterServer;
								else
									operatingSystem = Windows2000Server;
							}   
                            break;
                        // Minor version 1 maps to XP Professional without looking at product type
                        // or suite mask.
                        case 1:
                            operatingSystem = WindowsXPProfessional;
                            break;
                        case 2:
							if(os.wProductType == 1)
									operatingSystem = WindowsXPProfessional;
							else
							{
								// Datacenter is tested first for Server 2003, the reverse of the
								// Windows 2000 order, so mask 0x82 yields Datacenter Edition. The
								// Blade bit alone yields Web Edition.
								if((opSystemType & OperatingSystemTypes.Datacenter)==OperatingSystemTypes.Datacenter)
									operatingSystem = WindowsServer2003DatacenterEdition;
								else if((opSystemType & OperatingSystemTypes.Enterprise)==OperatingSystemTypes.Enterprise)
									operatingSystem = WindowsServer2003EnterpriseEdition;
								else if((opSystemType & OperatingSystemTypes.Blade)==OperatingSystemTypes.Blade)
									operatingSystem = WindowsServer2003WebEdition;
								else
									operatingSystem = WindowsServer2003StandardEdition;
							}
                            break;
                    }
                    break;
                // Under major version 6 only minor version 0 is matched; any other minor version
                // leaves the name empty.
                case 6:
                    switch(os.dwMinorVersion)
                    {
                        case 0:
                            if(os.wProductType == 1)
                            {
                                operatingSystem = WindowsVista;
                            }
                            else
                            {
                                // There is no Blade check here: with neither Datacenter nor
                                // Enterprise set, the name is Standard Edition.
                                if((opSystemType & OperatingSystemTypes.Datacenter)==OperatingSystemTypes.Datacenter)
                                    operatingSystem = WindowsServer2008DatacenterEdition;
                                else if((opSystemType & OperatingSystemTypes.Enterprise)==OperatingSystemTypes.Enterprise)
                                    operatingSystem = WindowsServer2008EnterpriseEdition;
                                else
                                    operatingSystem = WindowsServer2008StandardEdition;
                            }
                            break;
                    }
                    break;
            }
            Tracer.LogExit(operatingSystem);
            return operatingSystem;
        }

        /// <summary>
        /// Makes its own GetVersionEx call and returns only the service-pack major number, widened
        /// from Int16; wServicePackMinor is not reported.
        /// </summary>
        public static int GetServicePackVersion()
        {
            Tracer.LogEntrance();
            OSVERSIONINFO os;
            os = new OSVERSIONINFO();
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
		    GetVersionEx(ref os);
            Tracer.LogExit(os.wServicePackMajor);
            return os.wServicePackMajor;
        }
    }
}
