namespace Dalnovik.Security.License
{
    /// <summary>
    /// The values are explicit, so stored numbers keep their meaning; Missing was appended as 5
    /// rather than inserted.
    /// </summary>
    public enum LicenseState
    {
        UnLicensed = 0,
        Expired = 1,
        Exceeded = 2,
        Invalid = 3,
        Ok = 4,
        Missing = 5
    }

    /// <summary>
    /// Distinct from Dalnovik.LicenseType, whose numbering differs, so the two must not be cast into
    /// each other.
    /// </summary>
    public enum LicenseType
    {
        Full = 0,
        Trial = 1,
        Free = 2
    }
}
