using System;


namespace Dalnovik
{
    /// <summary>
    /// Class PersistedPropertyAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PersistedPropertyAttribute : Attribute
    {
    }
}
