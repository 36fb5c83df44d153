namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A parsed version of the Group Policy extension string
    /// </summary>
    public class ExtensionDictionary : IExtensionDictionary
    {
        /// <summary>
        /// Inner dictionary
        /// </summary>
        private readonly IDictionary<Guid, IList<Guid>> _dictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionDictionary"/> class.
        /// </summary>
        public ExtensionDictionary()
        {
            _dictionary = new Dictionary<Guid, IList<Guid>>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionDictionary"/> class.
        /// </summary>
        /// <param name="extensions">Extension string.</param>
        public ExtensionDictionary(string extensions)
        {
            if (extensions == null)
            {
                _dictionary = new Dictionary<Guid, IList<Guid>>();
            }
            else
            {
                // A string that holds only whitespace parses to an empty dictionary; a malformed
                // GUID inside the brackets throws FormatException.
                _dictionary = ParseExtensions(extensions);
            }
        }

        /// <summary>
        /// Determines whether this Group Policy Object contains the specified extension.
        /// </summary>
        /// <param name="guid">The extension unique identifier.</param>
        /// <returns>True if Group Policy Object contains the specified extension, otherwise false.</returns>
        public bool ContainsExtension(Guid guid)
        {
            return _dictionary.ContainsKey(guid);
        }

        /// <summary>
        /// Adds an extension with a corresponding (but optional) UI GUID
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <param name="uiGuid">The UI GUID.</param>
        public void AddExtension(Guid extensionGuid, Guid uiGuid)
        {
            // UI GUIDs are kept unique for each extension, so adding the same pair twice has no
            // effect.
            if (_dictionary.ContainsKey(extensionGuid))
            {
                if (!_dictionary[extensionGuid].Contains(uiGuid))
                {
                    _dictionary[extensionGuid].Add(uiGuid);
                }
            }
            else
            {
                // The UI GUID is stored even when it is Guid.Empty, and ToAdString writes it out
                // like any other GUID.
                _dictionary.Add(extensionGuid, new List<Guid> { uiGuid });
            }
        }

        /// <summary>
        /// Removes the extension.
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        public void RemoveExtension(Guid extensionGuid)
        {
            if (_dictionary.ContainsKey(extensionGuid))
            {
                _dictionary.Remove(extensionGuid);
            }
        }

        /// <summary>
        /// Converts the current instance back into an extension string which can be written to LDAP
        /// </summary>
        /// <returns>Active Directory formatted version of the extension string</returns>
        public string ToAdString()
        {
            var sb = new StringBuilder();
            // Entries are written in dictionary enumeration order, not sorted, so the result may
            // differ in order from the string that was parsed.
            foreach (var extension in _dictionary)
            {
                sb.Append("[");
                sb.AppendFormat("{0:B}", extension.Key);
                foreach (var uiGuid in extension.Value)
                {
                    sb.AppendFormat("{0:B}", uiGuid);
                }
                sb.Append("]");
            }

            // The whole string is upper-cased to match the GUID casing used by the attribute and
            // by the loader's searches.
            var adString = sb.ToString().ToUpperInvariant();
            // An empty set returns null rather than "", so writing it back clears the attribute
            // instead of setting an empty value.
            if (adString == string.Empty) adString = null;
            return adString;
        }

        /// <summary>
        /// Parses the extensions.
        /// </summary>
        /// <param name="extensions">The extensions to parse.</param>
        /// <returns>A parsed dictionary.</returns>
        private static IDictionary<Guid, IList<Guid>> ParseExtensions(string extensions)
        {
            var result = new Dictionary<Guid, IList<Guid>>();

            extensions = extensions.Trim();
            var extensionGroups = ExtractExtensionGroups(extensions);

            foreach (string extensionGroup in extensionGroups)
            {
                var guids = ExtractExtensionGroupGuids(extensionGroup);

                // A bracket group with no GUIDs is skipped.
                if (guids.Count > 0)
                {
                    // The first GUID is the extension GUID.
                    Guid extensionGuid = guids[0];

                    // Following GUIDs are the extension UI GUIDs.
                    var uiGuids = new List<Guid>();
                    for (int j = 1; j <= guids.Count - 1; j++)
                    {
                        uiGuids.Add(guids[j]);
                    }

                    // A repeated extension GUID merges its UI GUIDs into the existing entry
                    // instead of throwing on Add.
                    if (result.ContainsKey(extensionGuid))
                    {
                        // Be protected against duplicates.
                        foreach (var uuid in uiGuids)
                        {
                            if (!result[extensionGuid].Contains(uuid))
                            {
                                result[extensionGuid].Add(uuid);
                            }
                        }
                    }
                    else
                    {
                        // OK to add to dictionary
                        result.Add(extensionGuid, uiGuids);
                    }
                }
            }

            return result;
        }

        private static IEnumerable<string> ExtractExtensionGroups(string extensions)
        {
            // Extension groups are enclosed by square brackets, e.g. [{GUID}{GUID}][{GUID}]
            var extensionGroups =
                extensions.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(eg => eg.Trim(new[] { '[', ']' }))
                    .Where(eg => eg.Length > 0);

            return extensionGroups;
        }

        private static IList<Guid> ExtractExtensionGroupGuids(string extensionsGroup)
        {
            // GUIDs are enclosed by curly brackets, e.g. {GUID}{GUID}
            var guids =
                extensionsGroup.Split(new[] { '{' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(g => g.Trim(new[] { '{', '}' }))
                    .Where(g => g.Length > 0)
                    .Select(g => new Guid(g))
                    .ToList();

            return guids;
        }
    }
}
