using System;

namespace Dalnovik.Serialization
{
	/// <summary>
	/// A custom attribute for the XmlSerializer class. Marks the property or will be not serializable.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class XmlNonSerializableAttribute : Attribute
	{
	}
}
