/*
 * Links the policy object at gpoPath to the container at containerPath, taking a lastInList flag.
 */
namespace Dalnovik.GroupPolicy
{
    public interface IGroupPolicyLinkCreator
    {
        void GreateGPOLink(string gpoPath, string containerPath, bool lastInList);
    }
}
