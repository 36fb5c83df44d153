/*
 * Exposes named directory attributes through a read-write indexer, with Contains to test for a
 * name before reading it.
 */
namespace Dalnovik.DirectoryServices
{
    using System.DirectoryServices;
    using System.Security.Principal;

    public interface IPropertyCollection
    {
        object this[string name] { get; set; }

        bool Contains(string name);
    }
}
