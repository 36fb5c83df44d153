using System;
using System.Collections;
using System.Reflection;
using Dalnovik.Reflection;
using Dalnovik.XmlSerialization;

namespace Dalnovik.Serialization
{
	/// <summary>
	/// A extension class for the type help class - holds extension methods for a .NET "Type"
	/// </summary>
	public static class TypeExtensions
	{
		/// <summary>
		/// Gets a bool value indicating whether the type is a list
		/// </summary>
		/// <param name="type">The type to check for a list</param>
		/// <returns>A bool value indicating whether the type is a list</returns>
		public static bool IsSerializableList(this Type type)
		{
			// Generic arguments are required, so a non-generic ArrayList or an array is not
			// treated as a list. For List<T>, T is the item type.
			return (type == typeof(IList) || typeof (IList).IsAssignableFrom(type)) && type.GetGenericArguments().Length > 0;
		}

		/// <summary>
		/// Gets the generic type at index 1
		/// </summary>
		/// <param name="type">The type to get the generic type from</param>
		/// <returns>The generic type at index 1</returns>
		public static Type GenericTypeOne(this Type type)
		{
			// Returns null for non-generic types. Callers then pass null as the declared item
			// type.
			if (type.GetGenericArguments().Length <= 0)
			{
				return null;
			}
			return type.GetGenericArguments()[0];
		}

		/// <summary>
		/// Gets the generic type at index 2
		/// </summary>
		/// <param name="type">The type to get the generic type from</param>
		/// <returns>The generic type at index 2</returns>
		public static Type GenericTypeTwo(this Type type)
		{
			if (type.GetGenericArguments().Length <= 1)
			{
				return null;
			}
			return type.GetGenericArguments()[1];
		}

		/// <summary>
		/// Gets a bool value indicating whether the type is a dictionary
		/// </summary>
		/// <param name="type">The type to check for a dictionary</param>
		/// <returns>A bool value indicating whether the type is a dictionary</returns>
		public static bool IsSerializableDictionary(this Type type)
		{
			// Two generic arguments are required, for example Dictionary<string, int>: key string,
			// value int.
			return typeof (IDictionary).IsAssignableFrom(type) && type.GetGenericArguments().Length > 1;
		}

		/// <summary>
		/// Gets a bool value indicating whether the property is an IXmlSerializable
		/// </summary>
		/// <param name="type">The property to check for XmlSerializable attribute</param>
		/// <returns>A bool value indicating whether the property is an IXmlSerializable</returns>
		public static bool IsSerializableObject(this ICustomAttributeProvider type)
		{
			// Only the XmlSerializable marker counts here. Implementing an interface is not
			// enough.
			XmlSerializableAttribute attribute = (XmlSerializableAttribute)type.GetAttribute(typeof(XmlSerializableAttribute));
			return attribute != null;
		}

		/// <summary>
		/// Gets a bool valie indicating whether the type is a primitive
		/// </summary>
		/// <param name="type">The type to check</param>
		/// <returns>A bool value indicating whether the type is a primitive</returns>
		public static bool IsSerializablePrimitive(this Type type)
		{
			// A type is primitive exactly when a value converter accepts it.
			return ConvertionManager.IsTypeSupported(type);
		}
	}
}
