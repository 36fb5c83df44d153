/*
 * Operating system families whose long values rise in declaration order, so numeric comparison
 * orders them; Windows7 (0x00060100) and WindowsServer2008R2 (0x00060101) differ only in the
 * lowest byte.
 */
namespace Dalnovik.Identity
{
    public enum OperatingSystemFamily : long
    {
        Unknown = 0x00000000,
        Windows2000 = 0x00050000,
        WindowsServer2000 = 0x00050001,
        WindowsXP = 0x00050100,
        WindowsServer2003 = 0x00050201,
        WindowsServer2003R2 = 0x00050209,
        WindowsVista = 0x00060000,
        /// <summary>
        /// Windows NT 6.0, the first version of the Vista and Server 2008 family.
        /// </summary>
        Windows6_0 = WindowsVista,
        WindowsServer2008 = 0x00060001,
        Windows7 = 0x00060100,
        WindowsServer2008R2 = 0x00060101,
        Windows8 = 0x00060200,
        WindowsServer2012 = 0x00060201,
        Windows81 = 0x00060300,
        WindowsServer2012R2 = 0x00060301,
        Windows10 = 0x000A0000,
        WindowsServer10 = 0x000A0001,
        /// <summary>
        /// 4294967295 as a long, above every named family.
        /// </summary>
        UnknownFutureOS = 0xFFFFFFFF,
    }
}
