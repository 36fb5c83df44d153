/*
 * Contract for linking a group policy object path to a container.
 */
#region ==[ Using Directives ]==
#endregion

namespace Dalnovik.GroupPolicy
{
    public interface IGroupPolicyLinkCreator
    {
        void GreateGPOLink(string gpoPath, string containerPath, bool lastInList);
    }
}
