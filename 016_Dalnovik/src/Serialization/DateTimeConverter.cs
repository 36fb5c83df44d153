/*
 * Writes and reads DateTime values in the "u" pattern under the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal class DateTimeConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (DateTime); }
		}

		public string ConvertToString(object value)
		{
			// The "u" pattern drops fractional seconds and appends Z without converting the value
			// to UTC.
			return ((DateTime) value).ToString("u");
		}

		public object ConvertFromString(string value, Type type)
		{
			DateTime parsedDateTime;
			if (!DateTime.TryParseExact(value, "u", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateTime))
			{
				throw new SerializationException();
			}
			return parsedDateTime;
		}
	}
}
