/*
 * Turns Guid values into hyphenated text and back; unreadable text throws FormatException, not
 * SerializationException.
 */
using System;

namespace Dalnovik.Serialization
{
	internal class GuidConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (Guid); }
		}

		public string ConvertToString(object value)
		{
			return ((Guid) value).ToString();
		}

		public object ConvertFromString(string value, Type type)
		{
			return new Guid(value);
		}
	}
}
