/*
 * Wraps a reflected property, keeping its name and type, and reads or writes its value on a given
 * instance.
 */
using System.Reflection;
using System;

namespace Dalnovik.Serialization
{
	internal class SerializableProperty
	{
		private readonly PropertyInfo _property;
		
		public SerializableProperty(PropertyInfo property)
		{
			_property = property;
			Name = property.Name;
			Type = property.PropertyType;
		}

		public string Name { get; private set; }

		public Type Type { get; private set; }

		public override string ToString()
		{
			return Name;
		}

		public object GetValue(object instance)
		{
			// The null index argument means only properties without index parameters can be read
			// this way.
			return _property.GetValue(instance, null);
		}

		public void SetValue(object instance, object value)
		{
			_property.SetValue(instance, value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, null, null, null);
		}
	}
}
