/*
 * Tests whether a directory search result holds at least one value for a property, so callers can
 * check before reading its first value.
 */
using System.DirectoryServices;

namespace DalnoVik.Net.ActiveDirectory
{
    class ADUtils
    {
        internal static bool ADPropertyExists(SearchResult searchObject, string propertyName)
        {
            bool propExists = false;
            ResultPropertyValueCollection values = searchObject.Properties[propertyName];
            if (values !=null && values.Count > 0)
            {
                propExists = true;
            }
            return propExists;
        }
    }
}
