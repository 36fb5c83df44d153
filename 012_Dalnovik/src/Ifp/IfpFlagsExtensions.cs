using System;

namespace Dalnovik.Ifp
{
  /// <summary>
  /// Flags extension methods
  /// </summary>
  public static class IfpFlagsExtensions
  {
    /// <summary>
    /// Determines whether the IfpFlags item has the flag specified.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="query">The query.</param>
    /// <returns></returns>
    public static bool HasFlag(this IfpFlags item, IfpFlags query)
    {
      // True only when every bit of query is set in item, and a zero query is always true.
      return (item & query) == query;
    }
  }
}
