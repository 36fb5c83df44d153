/*
 * Saves and loads a flat string-to-string property dictionary.
 */
using System.Collections.Generic;

namespace Dalnovik
{
    public interface IPropertyBagPersister
    {
        void SaveProperties(IDictionary<string, string> properties);
        IDictionary<string, string> LoadProperties();
    }
}
