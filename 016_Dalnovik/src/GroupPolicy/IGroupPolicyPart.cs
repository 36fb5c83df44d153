/*
 * Represents one half of a policy object, with its own paths, a short Version, an IncrementVersion
 * method and its extensions.
 */
namespace Dalnovik.GroupPolicy
{
    public interface IGroupPolicyPart
    {
        short Version { get; }

        string FilePath { get; }

        string LdapPath { get; }

        ExtensionDictionary Extensions { get; }

        void IncrementVersion();
    }
}
