/*
 * XmlHelper throws this when an attribute is present but its text cannot be parsed as the expected
 * type. The message and the properties carry the attribute name, the raw text and that type.
 */
#region

using System;
using System.Runtime.Serialization;

#endregion

namespace Dalnovik.Xml
{
    [Serializable]
    public class XmlSerializationAttributeCastException : Exception
    {
        #region Constructors

        /// <summary>
        /// Used by runtime serialization to rebuild the exception from SerializationInfo.
        /// </summary>
        protected XmlSerializationAttributeCastException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public XmlSerializationAttributeCastException(string attributeName, string attributeValue, Type expectedType)
            : base(String.Format("Deserialization error. Failed to cast the value '{0}' of the attribute '{1}' to the expected type '{2}'", attributeValue, attributeName, expectedType))
        {
            AttributeName = attributeName;
            AttributeValue = attributeValue;
            ExpectedType = expectedType;
        } 
        #endregion

        #region Properties

        public string AttributeName { get; set; }
        public Type ExpectedType { get; set; }
        public string AttributeValue { get; set; }
        #endregion
    }
}
