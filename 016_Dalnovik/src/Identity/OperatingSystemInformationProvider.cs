/*
 * Describes the host operating system: processor architecture and family enums, plus a provider
 * interface for product type, version, R2 and NT flags and service pack number.
 */
namespace Dalnovik.Identity
{
    using System;

    public enum ProcessorArchitecture
    {
        /// <summary>
        /// x86 is 0, so a default ProcessorArchitecture reads x86, not Unknown.
        /// </summary>
        x86,

        x64,

        Unknown,
    }

    public enum OperatingSystemFamily
    {
        /// <summary>
        /// Unknown is 0, so an unset family reads Unknown.
        /// </summary>
        Unknown,

        Windows2000,

        WindowsXP,

        WindowsVista,

        Windows7,

        WindowsServer2000,

        WindowsServer2003,

        WindowsServer2003R2,

        WindowsServer2008,

        WindowsServer2008R2,

        UnknownFutureOS,
    }

    public interface IOperatingSystemInformationProvider
    {
        int ProductType { get; }

        Version Version { get; }

        bool IsR2 { get; }

        bool IsWinNT { get; }

        int ServicePack { get; }
    }
}
