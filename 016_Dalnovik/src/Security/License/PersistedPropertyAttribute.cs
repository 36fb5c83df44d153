using System;

namespace Dalnovik.Security.License
{

	///<summary>
	/// Marks a property as being persisted in the License Key file.
	///</summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class PersistedPropertyAttribute : Attribute
	{
	}
}
