/*
 * Orders logging detail from Normal to the more detailed Verbose.
 */
namespace Dalnovik.Diagnostics
{
    public enum LogLevels
    {
        Normal = 1,
        Verbose = 2
    }
}
