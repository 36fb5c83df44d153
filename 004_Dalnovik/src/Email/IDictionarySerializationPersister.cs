/*
 * Loads and saves an IDictionarySerialization instance; Save optionally takes legacy property
 * names to remove.
 */
using System.Collections.Generic;

namespace Dalnovik.Email
{
    public interface IDictionarySerializationPersister
    {
        void Load(IDictionarySerialization instance, IDictionary<string, string> propertyNameTranslations = null);
        void Save(IDictionarySerialization instance, IEnumerable<string> legacyPropertiesToBeRemoved = null);
    }

}
