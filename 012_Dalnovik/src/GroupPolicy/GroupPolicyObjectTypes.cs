/*
 * Object kinds reported by IComGroupPolicyObject.GetType: local, remote machine, or directory.
 */
namespace Dalnovik.GroupPolicy
{
    public enum GroupPolicyObjectTypes
    {
        GpoTypeLocal = 0,
        GpoTypeRemote = 1,
        GpoTypeDs = 2
    }
}
