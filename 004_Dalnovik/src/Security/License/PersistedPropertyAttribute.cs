namespace Dalnovik.Security.License
{
	using System;

	/// <summary>
	/// Marker attribute to mark properties which sould be persisted in LicenseBase defived classes
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class PersistedPropertyAttribute : Attribute
	{
	}
}
