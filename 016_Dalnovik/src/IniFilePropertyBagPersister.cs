/*
 * Stores a string-to-string property bag as keys of one INI section, named by the product name, in
 * a fixed file. SaveProperties creates the parent directory if it is missing and writes each pair
 * through IniFile. LoadProperties reads that same section back as a dictionary, so a save and a
 * later load round-trip only when both use the same product name and file path.
 */
using Dalnovik.Diagnostics;
using Dalnovik.IO;
using System.Collections.Generic;
using System.IO;

namespace Dalnovik
{
    public class IniFilePropertyBagPersister : IPropertyBagPersister
    {
        private readonly string _productName;
        private readonly string _filePath;


        public IniFilePropertyBagPersister(string productName, string filePath)
        {
            this._productName = productName;
            this._filePath = filePath;
        }


        public void SaveProperties(IDictionary<string, string> properties)
        {
            Tracer.LogEntrance(new object[] { properties });

            // Create the directory if it does not exist
            string directoryPath = Path.GetDirectoryName(this._filePath);
            // A bare file name gives an empty directory path, so the check skips the directory
            // step instead of calling CreateDirectory with an empty string.
            if (string.IsNullOrEmpty(directoryPath) == false && Directory.Exists(directoryPath) == false)
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Save all properties
            IniFile iniFile = new IniFile(this._filePath);
            foreach (KeyValuePair<string, string> property in properties)
            {
                iniFile.Write(this._productName, property.Key, property.Value);
            }

            Tracer.LogExit(new object[]{});
        }


        public IDictionary<string, string> LoadProperties()
        {
            Tracer.LogEntrance(new object[] {});

            // Create a file instance for the ini file.
            IniFile iniFile = new IniFile(this._filePath);

            // Return all properties found.
            Dictionary<string, string> properties = iniFile.GetSection(this._productName);

            Tracer.LogExit<Dictionary<string, string>>(properties);
            return properties;
        }
    }
}
