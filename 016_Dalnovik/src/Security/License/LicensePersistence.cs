/*
 * Saves and loads a product's license properties as string key-value pairs, and tests with Exists
 * whether a product has any saved. LicensePersistenceType names the stores: directory, INI file or
 * registry.
 */
namespace Dalnovik.Security.License
{
    using System.DirectoryServices;
    using System.Collections.Generic;

    using Dalnovik.Identity;
    using Dalnovik.IO;

    public enum LicensePersistenceType
    {
        AD,

        IniFile, 

        Registry,
    }

    public interface ILicensePersistence
    {
        void SaveProperties(string productName, string productDescription, Dictionary<string,string> properties);

        Dictionary<string, string> LoadProperties(string productName);

        bool Exists(string productName);
    }
}
