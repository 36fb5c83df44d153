/*
 * Logs a SearchResultEntry as "SearchResultEntry: " plus its distinguished name, ignoring the log
 * level; TypeLogger registers it under that type.
 */
using System.DirectoryServices.Protocols;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Search Result Entry Logger returns information about a SearchResultEntry
    /// </summary>
    public class SearchResultEntryLogger :
        ITypeLogger<SearchResultEntry>
    {
        #region ITypeLogger

        public string ToString(object value, int logLevel)
        {
            // The as cast yields null for a value of any other type, so callers pass a
            // SearchResultEntry here.
            return ToString(value as SearchResultEntry, logLevel);
        }

        #endregion

        #region ITypeLogger<SearchResultEntry>

        public string ToString(SearchResultEntry value, int logLevel)
        {
            return "SearchResultEntry: " + value.DistinguishedName;
        }

        #endregion

    }
}
