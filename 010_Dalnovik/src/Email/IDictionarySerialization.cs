/*
 * Converts an object's settings to and from a flat string-keyed dictionary.
 */
using System.Collections.Generic;

namespace Dalnovik.Email
{
    public interface IDictionarySerialization
    {
        IDictionary<string, string> ToDictionary();
        void FromDictionary(IDictionary<string, string> properties);
    }
}
