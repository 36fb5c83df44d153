/*
 * Turns double values into culture-independent text and back.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal class DoubleConverter : IValueConverter
	{
		public Type Type
		{
			get { return typeof (double); }
		}

		public string ConvertToString(object value)
		{
			// The invariant culture keeps a dot as the decimal separator whatever the thread
			// culture, so the text reads back the same on any machine.
			return ((double)value).ToString(CultureInfo.InvariantCulture);
		}

		public object ConvertFromString(string value, Type type)
		{
			double result;
			if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
			{
				throw new SerializationException();
			}
			return result;
		}
	}
}
