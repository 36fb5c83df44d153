using System.Collections.Generic;
using System.IO;
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik
{
    /// <summary>
    /// Class IniFilePropertyBagPersister.
    /// </summary>
    public class IniFilePropertyBagPersister : IPropertyBagPersister
    {
        /// <summary>
        /// The product name, used as the INI section
        /// </summary>
        private readonly string _productName;
        /// <summary>
        /// The INI file path
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFilePropertyBagPersister" /> class.
        /// </summary>
        /// <param name="productName">The product name.</param>
        /// <param name="filePath">The INI file path.</param>
        public IniFilePropertyBagPersister(string productName, string filePath)
        {
            // The product name is the only INI section this persister reads or writes.
            _productName = productName;
            _filePath = filePath;
        }

        /// <summary>
        /// Saves the properties.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public void SaveProperties(IDictionary<string, string> properties)
        {
            Tracer.LogEntrance(properties);
            // A bare file name has no directory part, so nothing is created and the file is
            // resolved against the current directory.
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            IniFile file = new IniFile(_filePath);


            foreach (var keyValuePair in properties)
            {
                // Every property goes under the product section, one key per dictionary entry.
                file.Write(_productName, keyValuePair.Key, keyValuePair.Value);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Loads the properties.
        /// </summary>
        /// <returns>IDictionary{System.StringSystem.String}.</returns>
        public IDictionary<string, string> LoadProperties()
        {
            Tracer.LogEntrance();
            IniFile file = new IniFile(_filePath);
            // Only the product section is returned; other sections in the same file are ignored.
            var section = file.GetSection(_productName);

            return Tracer.LogExit(section);
        }
    }
}
