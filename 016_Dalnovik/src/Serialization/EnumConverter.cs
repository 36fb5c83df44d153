/*
 * Serves every enum type, because Type is Enum; reading parses the requested type from a name or a
 * number.
 */
using System;

namespace Dalnovik.Serialization
{
	internal class EnumConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (Enum); }
		}

		public string ConvertToString(object value)
		{
			return value.ToString();
		}

		public object ConvertFromString(string value, Type type)
		{
			return Enum.Parse(type, value);
		}
	}
}
