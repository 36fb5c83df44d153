/*
 * Defines operating-system suite flags and a sequential struct for version data: major, minor and
 * build numbers, platform, service-pack text and numbers, a suite mask and a product type. Each
 * suite flag is a single bit.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Flags combine by OR, e.g. Enterprise | TerminalServices = 0x12.
    /// </summary>
    [Flags]
    public enum OperatingSystemTypes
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
        SecurityAppliance = 0x00001000
    }

    public struct OSVERSIONINFO
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;

        /// <summary>
        /// Marshaled inline as a fixed buffer of 128 characters, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;

        public Int16 wServicePackMajor;
        public Int16 wServicePackMinor;
        public Int16 wSuiteMask;
        public Byte wProductType;
    }
}
