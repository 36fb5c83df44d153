/*
 * Saves and loads a flat set of string name-value properties as a dictionary.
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
