namespace Dalnovik.Net
{
    /// <summary>
    /// Codes start at Base, so UnknownDevice = 2100 + 16 = 2116 and BufferToSmall = 2123.
    /// </summary>
    public enum NetError
    {
        // Network API error codes
        Success = 0, // Success!
        Base = 2100, // First Error code

        // NERR_UnknownDevDir 2116
        UnknownDevice = NetError.Base + 16,

        // NERR_DuplicateShare 2118
        DuplicateShare = NetError.Base + 18,

        // NERR_BufToSmall 2123
        BufferToSmall = NetError.Base + 23
    }
}
