namespace Dalnovik.DirectoryServices
{
    using System;
    using System.DirectoryServices;

    /// <summary>
    /// Implementation of a <see cref="Dalnovik.DirectoryServices.IPropertyCollection">IPropertyCollection</see>.
    /// It inturn wraps a <see cref="System.DirectoryServices.PropertyCollection">DirectoryEntry property collection</see> or a
    /// <see cref="System.DirectoryServices.ResultPropertyCollection">SearchResult property collection</see>
    /// </summary>
    public class PropertyCollection : IPropertyCollection
    {
        /// <summary>
        /// Exactly one source is set: either _propertyCollection (from a directory entry) or
        /// _searchResultCollection (from a search result). The other stays null.
        /// </summary>
        private readonly System.DirectoryServices.PropertyCollection _propertyCollection;
        private readonly SearchResult _searchResult;
        private readonly ResultPropertyCollection _searchResultCollection;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyCollection"/> class that wraps the properties of a search result.
        /// </summary>
        /// <param name="searchResult">The search result.</param>
        public PropertyCollection(SearchResult searchResult)
        {
            _searchResult = searchResult;
            _searchResultCollection = _searchResult.Properties;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyCollection"/> class.
        /// </summary>
        /// <param name="propertyCollection">The directory entry property collection.</param>
        public PropertyCollection(System.DirectoryServices.PropertyCollection propertyCollection)
        {
            _propertyCollection = propertyCollection;
        }

        #region IPropertyCollection Members

        /// <summary>
        /// Works like an index on an array. Get the single valued or multivalue data
        /// based on perporty name
        /// </summary>
        public object this[string name]
        {
            get
            {
                // Search-result values are flattened by count: 0 gives null, 1 gives the single
                // value, and 2 or more gives a copied object[]. For example, three "member" values
                // come back as an object[3].
                if ( _searchResultCollection != null)
                {
                    ResultPropertyValueCollection value = _searchResultCollection[name];
                    switch (value.Count)
                    {
                        case 0:
                            return null;
                        case 1:
                            return _searchResultCollection[name][0];
                        default:
                            var obj = new object[value.Count];
                            value.CopyTo(obj, 0);
                            return obj;
                    }
                }
                if ( _propertyCollection != null)
                {
                    // For entry properties, the Value of the PropertyValueCollection already
                    // returns null, a single value or an array.
                    return _propertyCollection[name].Value;
                }
                return null;
            }
            set
            {
                // The setter only handles entry collections. On a search-result wrapper
                // _propertyCollection is null, so setting throws a NullReferenceException.
                if (value == null)
                {
                    // A null value clears an existing property and does nothing if the property is
                    // absent.
                    if(_propertyCollection.Contains(name))
                        _propertyCollection[name].Clear();    
                }
                else
                {
                    _propertyCollection[name].Value = value;    
                }
                
            }
        }

        /// <summary>
        /// Check to see if a certain search result has a certain perporty
        /// tells you if a result contains a certain perporty
        /// </summary>
        /// <param name="name">Name of the perporty. eg. firstName</param>
        /// <returns>True if the property is present.</returns>
        public bool Contains(string name)
        {
            // For an entry-backed instance, checks the entry's own properties.
            if ( _searchResultCollection == null)
                return _propertyCollection.Contains(name);
            return _searchResultCollection.Contains(name);
        }

        /// <summary>
        /// Get data in a multi value perporty. This works for single values as well
        /// for single value properties the index must be equal to 0.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="index">Index of the value.</param>
        /// <returns>The value, or null if the property is missing.</returns>
        public object GetMultiValue(string name, int index)
        {
            // Returns null for a missing property. An index outside the value range still throws
            // ArgumentOutOfRangeException.
            if (_searchResultCollection != null && _searchResultCollection.Contains(name))
            {
                return _searchResultCollection[name][index];
            }
            if (_propertyCollection != null && _propertyCollection.Contains(name))
                return _propertyCollection[name][index];
            return null;
        }

        /// <summary>
        /// Sets the value at a certain index of a multi value perporty.
        /// Not possible on search results.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="index">Index of the value.</param>
        /// <param name="value">The value to set.</param>
        public void SetMultiValue(string name, int index, object value)
        {
            // Search results are a read-only snapshot, so only entry-backed collections can be
            // changed.
            if(_propertyCollection == null)
            {
                throw new InvalidOperationException("Cannot set property on SearchResults");
            }
            _propertyCollection[name][index] = value;
        }

        #endregion
    }
}
