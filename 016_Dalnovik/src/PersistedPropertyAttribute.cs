/*
 * Marks a property, at most once, as one that PropertyBagController.GetProperties writes into the
 * property bag.
 */
using System;

namespace Dalnovik
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PersistedPropertyAttribute : Attribute
    {
        public PersistedPropertyAttribute() 
        {
        }
    }
}
