/*
 * Resolves policy information for one user or a batch, by distinguished name; it is disposable.
 */
namespace Dalnovik.GroupPolicy
{
    public interface IUserGroupPolicyResolver : System.IDisposable
    {
        GroupPolicyInfo GetUserGroupPolicyInfo(string userDistinguishedName);

        GroupPolicyInfo[] GetUserGroupPolicyInfo(string[] userDistinguishedNames);
    }
}
