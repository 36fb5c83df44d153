using System;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Marks a command parameter that holds a file path, so the UI offers to browse for it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AdxPathAttribute : Attribute
    {
    }
}
