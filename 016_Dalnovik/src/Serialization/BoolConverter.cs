/*
 * Turns bool values into "True" or "False" text and back.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal class BoolConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (bool); }
		}

		public string ConvertToString(object value)
		{
			return ((bool) value).ToString();
		}

		public object ConvertFromString(string value, Type type)
		{
			bool result;
			// Parsing ignores case; any other text throws a bare SerializationException for the
			// caller to rewrap.
			if (!bool.TryParse(value, out result))
			{
				throw new SerializationException();
			}
			return result;
		}
	}
}
