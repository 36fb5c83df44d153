/*
 * Numbers the root, user and machine sections that IComGroupPolicyObject path calls take.
 */
namespace Dalnovik.GroupPolicy
{
    public enum GpoSection
    {
        GpoSectionRoot = 0,
        GpoSectionUser = 1,
        GpoSectionMachine = 2
    }
}
