/*
 * Extension helpers read custom attributes, inherited ones included, and build name-keyed maps of
 * a type's public properties, optionally only those carrying a given attribute. GetTypeProperties
 * filters through GetAttribute, which takes element 0 of GetAttributes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Dalnovik.Reflection
{
    public static class ReflectionHelper
    {
        /// <summary>
        /// Returns null when the provider has no attribute of that type, so callers can test the
        /// result against null.
        /// </summary>
        public static Attribute GetAttribute(this ICustomAttributeProvider type, Type attribute)
        {
            Attribute result = null;
            var attrs = GetAttributes(type, attribute);

            if (attrs.Count > 0)
            {
                result = attrs[0];
            }

            return result;
        }


        public static ReadOnlyCollection<Attribute> GetAttributes(ICustomAttributeProvider type, Type attribute)
        {
            List<Attribute> attrs = type.GetCustomAttributes(attribute, true).Cast<Attribute>().ToList();
            return attrs.AsReadOnly();
        }


        public static Dictionary<string, PropertyInfo> GetTypeProperties(Type type)
        {
            return GetTypeProperties(type, null);
        }


        public static Dictionary<string, PropertyInfo> GetTypeProperties(Type type, Type attributeType)
        {
            // A null attributeType keeps every public property. ToDictionary throws
            // ArgumentException if two properties share a name.
            return type.GetProperties()
                .Where(property => attributeType == null || GetAttribute(property, attributeType) != null)
                .ToDictionary(property => property.Name);
        }
    }
}
