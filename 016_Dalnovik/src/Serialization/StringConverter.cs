/*
 * Passes strings through unchanged both ways, so null stays null.
 */
using System;

namespace Dalnovik.Serialization
{
	internal class StringConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (string); }
		}

		public string ConvertToString(object value)
		{
			return (string) value;
		}

		public object ConvertFromString(string value, Type type)
		{
			return value;
		}
	}
}
