using System.Collections.Generic;

namespace Dalnovik.Security.License
{
    /// <summary>
    /// Stores license properties keyed by product name; the store itself is chosen through
    /// LicensePersistenceType.
    /// </summary>
    public interface ILicensePersistence
    {
        /// <summary>
        /// Saves all the given properties.
        /// </summary>
        /// <param name="productName">The name of the product</param>
        /// <param name="properties">The properties to be persisted.</param>
        void SaveProperties(string productName, string productDescription, Dictionary<string, string> properties);
                
        /// <summary>
        /// Retrieves all license properties for the specified <paramref name="productName"/>
        /// </summary>
        /// <returns>A dictionary containing the requested properties.</returns>
        Dictionary<string, string> LoadProperties(string productName);

        /// <summary>
        /// Checks if a license with the specified <paramref name="productName"/> exists.
        /// </summary>
        /// <param name="productName">The name of the license to query for.</param>
        /// <returns>true if a license entry with the specified <paramref name="productName"/> exists. false otherwise.</returns>
        bool Exists(string productName);
    }

}
