/*
 * Reports whether a search result holds at least one value for a property name; a null or empty
 * value collection counts as absent.
 */
using System.DirectoryServices;
using Dalnovik.Diagnostics;
using System.Security.Principal;

namespace Dalnovik.Net.ActiveDirectory
{
	public class ADUtils
	{
		public static bool ADPropertyExists(SearchResult searchObject, string propertyName)
		{
			bool retval = false;
			ResultPropertyValueCollection prop = searchObject.Properties[propertyName];
			if (prop != null)
			{
				if (prop.Count > 0)
					retval = true;
			}
			return retval;
		}
	}
}
