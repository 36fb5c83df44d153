using System;
using System.Collections.Generic;
using System.Linq;
using Dalnovik.Email;

namespace Dalnovik.ActiveDirectory
{
	/// <summary>
	/// Turns the "key=value" values of a multi-valued attribute into a dictionary and back.
	/// </summary>
	public static class StringArrayExtensions
	{
		/// <summary>
		/// Gives one "key=value" string per pair; a null value gives "key=". A null dictionary gives
		/// no strings.
		/// </summary>
		public static string[] ToStringArray(this Dictionary<string, string> dictionary)
		{
			return dictionary == null ? new string[0] : dictionary.ToPropertyBagList().ToArray();
		}

		/// <summary>
		/// Reads "key=value" strings, splitting at the first '='.
		/// </summary>
		/// <exception cref="InvalidScpDataException">A string has no '=', or a key comes twice.</exception>
		public static Dictionary<string, string> FromStringArray(this IEnumerable<string> values)
		{
			try
			{
				return new Dictionary<string, string>(values.ToPropertyBag());
			}
			catch (ArgumentException ex)
			{
				throw new InvalidScpDataException(ex.Message, ex);
			}
		}
	}
}
