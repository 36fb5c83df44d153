/*
 * Read-only operating system facts: product type, version, R2 and NT flags, service pack.
 */
using System;

namespace Dalnovik.Identity
{
    public interface IOperatingSystemInformationProvider
    {
        int ProductType { get; }
        Version Version { get; }
        bool IsR2 { get; }
        bool IsWinNT { get; }
        int ServicePack { get; }
    }




}
