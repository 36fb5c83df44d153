/*
 * Finds a text converter for a type and runs it in either direction. The converter list is built
 * on first use by creating one instance of every class in this assembly that implements
 * IValueConverter. Each lookup then walks that list. A null value skips the lookup in both
 * directions and comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Dalnovik.Serialization
{
	internal static class ConvertionManager
	{
		private static List<IValueConverter> _valueConverters;

		private static List<IValueConverter> ValueConverters
		{
			get
			{
				// If type loading fails, the field stays null and the next access tries again.
				if (_valueConverters == null)
				{
					Assembly assembly = typeof(ConvertionManager).Assembly;
					try
					{
						_valueConverters = assembly.GetTypes().Where(type => typeof(IValueConverter).IsAssignableFrom(type) && type.IsClass)
							.Select(type => (IValueConverter) Activator.CreateInstance(type)).ToList();
					}
					catch (ReflectionTypeLoadException)
					{
						// Loading failed, just ignore
					}
				}
				return _valueConverters;
			}
		}

		private static IValueConverter GetValueConverter(Type type)
		{
			foreach (IValueConverter valueConverter in ValueConverters)
			{
				// The first converter whose Type accepts the requested type wins, so any enum type
				// matches the converter for Enum; when several match, list order decides.
				if (valueConverter.Type.IsAssignableFrom(type))
				{
					return valueConverter;
				}
			}
			return null;
		}

		public static bool IsTypeSupported(Type type)
		{
			return (GetValueConverter(type) != null);
		}

		public static bool IsTypeSupported(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			Type type = value.GetType();
			IValueConverter valueConverter = GetValueConverter(type);
			return (valueConverter != null);
		}

		public static object ConvertFromString(Type type, string value)
		{
			if (value == null)
			{
				return null;
			}
			IValueConverter valueConverter = GetValueConverter(type);
			if (valueConverter == null)
			{
				throw new SerializationException(String.Format("The datatype {0} is not supported for serialization.", type));
			}
			try
			{
				return valueConverter.ConvertFromString(value, type);
			} 
			catch (SerializationException)
			{
				// Only SerializationException is rewrapped with the value and type; other
				// exceptions from a converter pass through unchanged.
				throw new SerializationException(String.Format(System.Globalization.CultureInfo.CurrentCulture, "Cannot convert the value '{0}' to the datatype '{1}'", value, type));
			}
		}

		public static string ConvertToString(Type type, object value)
		{
			if (value == null)
			{
				return null;
			}
			IValueConverter valueConverter = GetValueConverter(type);
			if (valueConverter == null)
			{
				throw new SerializationException(String.Format("The datatype {0} is not supported for serialization.", type));
			}
			return valueConverter.ConvertToString(value);
		}
	}
}
