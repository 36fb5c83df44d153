using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Dalnovik.Reflection;

namespace Dalnovik.Serialization
{
	public static class XmlSerializer
	{
		/// <summary>
		/// Serializes a class marked with the XmlSerializableClass attribute to the specified filePath
		/// </summary>
		/// <param name="instance">An instance of a class marked with the XmlSerializableClass attribute</param>
		/// <param name="fileName">The path to where the serialized xml should be stored</param>
		public static void Serialize(object instance, string fileName)
		{
			// The whole document is built before the disk is touched, so a serialization error
			// leaves no partial file.
			XDocument document = Serialize(instance);
			string directory = Path.GetDirectoryName(fileName);
			// A bare file name has no directory part, so there is nothing to create.
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			document.Save(fileName);
		}

		/// <summary>
		/// Serializes a class marked with the XmlSerializableClass attribute to an XDocument instance
		/// </summary>
		/// <param name="instance">An instance of a class marked with the XmlSerializableClass attribute</param>
		public static XDocument Serialize(object instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}

			Type instanceType = instance.GetType();
			XmlSerializableAttribute attribute = (XmlSerializableAttribute) instanceType.GetAttribute(typeof (XmlSerializableAttribute));
			if (attribute == null)
			{
				throw new ArgumentException("The type " + instanceType + " cannot be serialized. It is not decorated with the XmlSerializableClass attribute");
			}

			// The root element is named after the type's short name, without its namespace.
			XElement element = SerializeToElement(instanceType, instance, instanceType.Name);
			var document = new XDocument(element);
			return document;
		}

		public static XElement SerializeToElement(Type type, object itemValue, string elementName)
		{
			var element = new XElement(elementName);
			if (itemValue != null)
			{
				Type instanceType = itemValue.GetType();
				// Type attributes are written only when the runtime type differs from the declared
				// one, so a reader can recreate the subclass.
				if (instanceType != type)
				{
					AddTypeInfoToElement(instanceType, element);
				}
				// The order of the checks matters: a type that is both marked XmlSerializable and
				// a list is written as an object.
				if (instanceType.IsSerializablePrimitive())
				{
					string formattedValue = ConvertionManager.ConvertToString(instanceType, itemValue);
					element.Value = formattedValue;
				}
				else if (instanceType.IsSerializableObject())
				{
					foreach (PropertyInfo itemProperty in GetSerializableProperties(itemValue.GetType()))
					{
						element.Add(SerializeToElement(itemProperty.PropertyType, itemProperty.GetValue(itemValue, null), itemProperty.Name));
					}
				}
				else if (instanceType.IsSerializableList())
				{
					var list = (IList) itemValue;
					Type genericParameterType = instanceType.GenericTypeOne();
					foreach (object listItem in list)
					{
						// Each list item becomes an element named "i". A null item becomes an
						// empty "i" element.
						element.Add(SerializeToElement(genericParameterType, listItem, "i"));
					}
				}
				else if (instanceType.IsSerializableDictionary())
				{
					var dict = (IDictionary) itemValue;
					Type keyType = instanceType.GenericTypeOne();
					Type valType = instanceType.GenericTypeTwo();
					foreach (object key in dict.Keys)
					{
						object val = dict[key];
						XElement serializedKey = SerializeToElement(keyType, key, "k");
						XElement serializedValue = SerializeToElement(valType, val, "v");
						// Each pair becomes a "p" element holding a "k" key and a "v" value, in
						// the order the keys are enumerated.
						element.Add(new XElement("p", new[] {serializedKey, serializedValue}));
					}
				}
				else
				{
					throw new SerializationException(String.Format(System.Globalization.CultureInfo.CurrentCulture, "The property {0} of the class {1} does not support serialization", elementName, instanceType));
				}
			}
			return element;
		}

		private static IEnumerable<PropertyInfo> GetSerializableProperties(Type type)
		{
			// Non-public and inherited properties are included.
			foreach (PropertyInfo itemProperty in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
			{
				// Only properties that are readable, writable and not indexers are serialized.
				if (itemProperty.CanRead && itemProperty.CanWrite && itemProperty.GetIndexParameters().Count() == 0)
				{
					var ignoreAttribute = (XmlNonSerializableAttribute) itemProperty.GetAttribute(typeof (XmlNonSerializableAttribute));
					if (ignoreAttribute != null)
					{
						continue;
					}
					if (itemProperty.DeclaringType != type)
					{
						// The property is fetched again from its declaring type, so a private
						// accessor in a base class can be reached.
						yield return itemProperty.DeclaringType.GetProperty(itemProperty.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
					}
					else
					{
						yield return itemProperty;
					}
				}
			}
		}

		/// <summary>
		/// Deserializes the xml from the specified file as an instance of the specified type
		/// </summary>
		/// <typeparam name="T">The type of  object to deserialize the xml as</typeparam>
		/// <param name="fileName">A path to the xml file</param>
		/// <returns>The deserialized instance of the specified type</returns>
		public static T Deserialize<T>(string fileName)
		{
			// A missing file gives an empty document with no root, so a reference type T comes
			// back as null.
			XDocument document = File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument();
			return Deserialize<T>(document);
		}

		/// <summary>
		/// Deserializes the xml from the specified document as an instance of the specified type
		/// </summary>
		/// <typeparam name="T">The type of  object to deserialize the xml as</typeparam>
		/// <param name="document">A path to the xml file</param>
		/// <returns>The deserialized instance of the specified type</returns>
		public static T Deserialize<T>(XDocument document)
		{
			Type type = typeof (T);
			XmlSerializableAttribute attribute = (XmlSerializableAttribute) type.GetAttribute(typeof (XmlSerializableAttribute));
			if (attribute == null)
			{
				throw new ArgumentException("The type " + type + " cannot be deserialized. It is not decorated with the XmlSerializableClass attribute");
			}
			// The root element's name is not checked against the type name.
			return (T) Deserialize(document.Root, type);
		}

		public static object Deserialize(XElement element, Type type)
		{
			if (element == null)
			{
				return null;
			}

			// A null value was written as an empty element without type information. Lists and
			// dictionaries are left out, since an empty one is written the same way.
			if (element.IsEmpty && !element.HasAttributes && (type.IsSerializablePrimitive() || (type.IsSerializableObject() && GetSerializableProperties(type).Any())))
			{
				return null;
			}

			// Type attributes on the element override the declared type.
			Type typeParseAs = GetTypeFromElementTypeInfo(type, element);

			if (typeParseAs.IsSerializablePrimitive())
			{
				return ConvertionManager.ConvertFromString(typeParseAs, element.Value);
			}
			if (typeParseAs.IsSerializableObject())
			{
				// Needs a parameterless constructor, which Activator may call even if it is
				// non-public only when it is public.
				object instance = Activator.CreateInstance(typeParseAs);
				foreach (PropertyInfo typeProperty in GetSerializableProperties(typeParseAs))
				{
					PropertyInfo property = typeProperty;

					// Elements are matched by property name. A missing element sets the property
					// to null.
					XElement xElement = element.Elements().Where(e => e.Name == property.Name).FirstOrDefault();
					object value = Deserialize(xElement, property.PropertyType);
					property.SetValue(instance, value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy, null, null, null);
				}
				return instance;
			}
			if (typeParseAs.IsSerializableList())
			{
				Type itemParseType = typeParseAs.GenericTypeOne();
				// The list type must be concrete and constructible. An interface type fails here.
				var resultList = (IList) Activator.CreateInstance(typeParseAs);
				foreach (XElement listItemElement in element.Elements())
				{
					resultList.Add(Deserialize(listItemElement, itemParseType));
				}
				return resultList;
			}
			if (typeParseAs.IsSerializableDictionary())
			{
				Type keyParseType = typeParseAs.GenericTypeOne();
				Type valParseType = typeParseAs.GenericTypeTwo();
				var resultDict = (IDictionary) Activator.CreateInstance(typeParseAs);
				foreach (XElement dictItemElement in element.Elements())
				{
					XElement serializedKey = dictItemElement.Element("k");
					XElement serializedVal = dictItemElement.Element("v");
					// A missing "k" gives a null key, which Dictionary rejects. A duplicate key
					// throws ArgumentException.
					resultDict.Add(Deserialize(serializedKey, keyParseType), Deserialize(serializedVal, valParseType));
				}
				return resultDict;
			}

			throw new SerializationException("Failed to deserialize to type " + typeParseAs + " from element '" + element + "'");
		}

		private static void AddTypeInfoToElement(Type type, XContainer element)
		{
			// Only the assembly's simple name is stored, so Assembly.Load must be able to find it
			// by that name.
			element.Add(new XAttribute("a", type.Assembly.GetName().Name));
			element.Add(new XAttribute("t", type.FullName));
		}

		private static Type GetTypeFromElementTypeInfo(Type defaultType, XElement element)
		{
			XAttribute assembly = element.Attribute("a");
			XAttribute name = element.Attribute("t");
			if (assembly != null && name != null)
			{
				Assembly loadedAssembly = Assembly.Load(assembly.Value);
				Type loadedType = loadedAssembly.GetType(name.Value);
				// The stored type must exist and be assignable to the declared type, otherwise the
				// read stops.
				if (loadedType == null || !defaultType.IsAssignableFrom(loadedType))
				{
					throw new SerializationException("The type " + name.Value + " from assembly " + assembly.Value + " is not compatible with the expected type " + defaultType);
				}
				return loadedType;
			}
			return defaultType;
		}
	}
}
