/*
 * Works like the DateTime converter but for DateTime?, mapping a null value to null text and null
 * text to a null date.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal class NullableDateTimeConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (DateTime?); }
		}

		public string ConvertToString(object value)
		{
			// A boxed plain DateTime also unboxes to DateTime? here, so it is written the same
			// way.
			var date = value as DateTime?;
			if (date.HasValue)
			{
				return date.Value.ToString("u");
			}
			return null;
		}

		public object ConvertFromString(string value, Type type)
		{
			DateTime? date = null;
			if (value != null)
			{
				DateTime parsedDateTime;
				if (!DateTime.TryParseExact(value, "u", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateTime))
				{
					throw new SerializationException();
				}
				date = parsedDateTime;
			}
			return date;
		}
	}
}
