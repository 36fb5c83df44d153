/*
 * Tests whether every bit of a query flag set is also set on a value.
 */
namespace Dalnovik.GroupPolicy
{
    public static class GpoFlagsExtensions
    {
        public static bool HasFlag(this GpoFlags item, GpoFlags query)
        {
            return (item & query) == query;
        }
    }
}
