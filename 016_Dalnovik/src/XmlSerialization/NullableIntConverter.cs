/*
 * Turns int? values into invariant-culture text and back, mapping a null value to null text and
 * null text to null.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Dalnovik.Serialization;

namespace Dalnovik.XmlSerialization
{
	internal class NullableIntConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (int?); }
		}

		public string ConvertToString(object value)
		{
			var intValue = value as int?;
			if (intValue.HasValue)
			{
				return intValue.Value.ToString(CultureInfo.InvariantCulture);
			}
			return null;
		}

		public object ConvertFromString(string value, Type type)
		{
			int? result = null;
			if (value != null)
			{
				int parsedInt;
				// Parsing allows surrounding whitespace and a leading sign; any other text, or a
				// number out of int range, throws.
				if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInt))
				{
					throw new SerializationException();
				}
				result = parsedInt;
			}
			return result;
		}
	}
}
