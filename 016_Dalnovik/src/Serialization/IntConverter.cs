/*
 * Turns int values into culture-independent text and back.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal class IntConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (int); }
		}

		public string ConvertToString(object value)
		{
			return ((int) value).ToString(CultureInfo.InvariantCulture);
		}

		public object ConvertFromString(string value, Type type)
		{
			int result;
			// Allows surrounding whitespace and a leading sign; out-of-range text such as
			// "2147483648" fails and throws.
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				throw new SerializationException();
			}
			return result;
		}
	}
}
