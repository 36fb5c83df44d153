/*
 * Holds .NET Framework version identifier strings as compile-time constants for shared use.
 */
namespace Dalnovik
{
    public static class Constants
    {
        public const string DotNetFramework20 = "v2.0.50727";
        public const string DotNetFramework30 = "v3.0";
        public const string DotNetFramework35 = "v3.5";
    }
}
