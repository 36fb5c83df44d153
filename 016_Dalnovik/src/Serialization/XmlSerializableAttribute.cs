using System;

namespace Dalnovik.Serialization
{
	/// <summary>
	/// A custom attribute for the XmlSerializer class. Marks the class for serializing.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class XmlSerializableAttribute : Attribute
	{
	}
}
