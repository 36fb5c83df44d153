/*
 * Attribute that can be placed several times on one property, each instance holding an optional
 * list of property names; the parameterless constructor leaves that list null.
 */
using System;

namespace Dalnovik.DependencyManagement
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class DependsOnAttribute : Attribute
    {
        public DependsOnAttribute()
        {
        }

        public DependsOnAttribute(params string[] properties)
        {
            Properties = properties;
        }

        public string[] Properties { get; private set; }
    }
}
