/*
 * Exception raised when a required XML attribute is absent; it records the element and attribute
 * names and builds an invariant-culture message naming both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Xml
{
    [Serializable]
    public class XmlSerializationAttributeMissingException : Exception
    {
        public string AttributeName { get; set; }
        public string ElementName { get; set; }

        protected XmlSerializationAttributeMissingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Parameters come element first, but the message puts attributeName in {0} and elementName
        /// in {1}.
        /// </summary>
        public XmlSerializationAttributeMissingException(string elementName, string attributeName) : base(string.Format(CultureInfo.InvariantCulture, "Deserialization error. The required attribute '{0}' is missing from the element '{1}'", attributeName, elementName))
        {
            AttributeName = attributeName;
            ElementName = elementName;
        }

    }
}
