using System.Collections.Generic;

namespace Dalnovik.Email
{
    /// <summary>
    /// Fills the DictionarySerializationProperty-marked properties of an instance from a string
    /// dictionary. Null translations means every key matches directly; an empty dictionary means
    /// each property name is its own key.
    /// </summary>
    public interface IDictionarySerializationLoader
    {
        /// <summary>
        /// Loads all properties that are marked with <see cref="DictionarySerializationPropertyAttribute"/> 
        /// into an Dictionary&lt;string,string&gt;.
        /// </summary>
        /// <param name="propertyNameTranslations">
        /// Since the keys in the dictionary must be the same as the keys in the SMTP configuration table,
        /// additional mapping of legacy property names to the persisted names is required. 
        /// This parameter is used to merge keys in case of name mismatches.<br/>
        /// 
        /// null: When null is passed it is assumed all of the keys in the SMTP configuration table match the dictionary keys.<br/> 
        /// empty dictionary: When the argument is an empty dictionary the name is assumed to match the key.<br/>
        /// non null: A dictionary containing the mappings from declared property names to the SMTP configurations table key names.
        /// <br/>
        /// </param>
        /// <param name="instance">The instance whose properties are loaded.</param>
        void Load(IDictionarySerialization instance, IDictionary<string, string> propertyNameTranslations = null);
    }
}
