namespace Dalnovik.Identity
{
    /// <summary>
    /// Kind of Windows installation; the values are the native product type numbers
    /// (OSVERSIONINFOEX.wProductType, Win32_OperatingSystem.ProductType).
    /// </summary>
    public enum ProductType
    {
        WorkStation = 1,
        DomainController = 2,
        Server = 3
    }
}
