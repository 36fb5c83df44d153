namespace Dalnovik.Identity
{
    /// <summary>
    /// Values match the native EXTENDED_NAME_FORMAT, which is why the numbering has gaps.
    /// </summary>
    public enum ExtendedNameFormat
    {
        Unknown = 0,
        FullyQualifiedDistinguishedName = 1,
        SamCompatible = 2, // "DOMAIN\user"
        Display = 3,
        UniqueId = 6, // GUID string representation
        Canonical = 7, // "DOMAIN/user"
        UserPrincipal = 8, // "user@domain"
        ServicePrincipal = 10,
        DnsDomain = 12,
    }

    /// <summary>
    /// These values are local to this enum and are not native PROCESSOR_ARCHITECTURE codes.
    /// </summary>
    public enum ProcessorArchitecture
    {
        Any = 0,
        x86 = 1,
        x64 = 2,
        /// <summary>
        /// The name the setup steps use for x64.
        /// </summary>
        Amd64 = x64
    }
}
