/*
 * Implementers create their element from the given document, so it can be added there.
 */
using System.Xml;

namespace Dalnovik.XmlSerialization
{
    public interface ISysVolSerializable
    {
        XmlElement GetXmlRepresentation(XmlDocument xmlDocument);
    }
}
