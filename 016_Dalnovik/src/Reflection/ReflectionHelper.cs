using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Dalnovik.Reflection
{
  /// <summary>
  /// Helper methods for working with reflection and attributes.
  /// </summary>
  public static class ReflectionHelper
  {
    /// <summary>
    /// Gets the specified attribute.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="attribute">The attribute.</param>
    /// <returns></returns>
    public static Attribute GetAttribute(ICustomAttributeProvider type, Type attribute)
    {
      // Returns only the first match when several attributes of the type are present, and null
      // when none are; nothing more is signalled.
      Attribute retVal = null;
      ReadOnlyCollection<Attribute> attributes = GetAttributes(type, attribute);
      if (attributes.Count > 0) {
        retVal = attributes[0];
      }
      return retVal;
    }

    /// <summary>
    /// Gets all attributes of a certain type.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="attribute">The attribute.</param>
    /// <returns></returns>
    public static ReadOnlyCollection<Attribute> GetAttributes(ICustomAttributeProvider type, Type attribute)
    {
      List<Attribute> list = new List<Attribute>();
      // Inherited attributes are included because the inherit flag is true.
      foreach (Attribute customAttribute in type.GetCustomAttributes(attribute, true))
      {
        list.Add(customAttribute);
      }
      return list.AsReadOnly();
    }

    public static Dictionary<string, PropertyInfo> GetTypeProperties(Type type)
    {
      return GetTypeProperties(type, null);
    }

    public static Dictionary<string, PropertyInfo> GetTypeProperties(Type type, Type attributeType)
    {
      // Keys are property names. A type whose public properties share a name, such as a hidden
      // base property, makes Add throw on the duplicate.
      Dictionary<string, PropertyInfo> propertyList = new Dictionary<string, PropertyInfo>();
      PropertyInfo[] properties = type.GetProperties();
      foreach (PropertyInfo pi in properties)
      {
        // A null attributeType means no filter, so every public property is returned.
        if (attributeType == null || GetAttribute(pi, attributeType) != null)
        {
          propertyList.Add(pi.Name, pi);
        }
      }
      return propertyList;
    }

  }
}
