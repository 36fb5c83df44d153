using System;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Provides functions to calculate the resultant set of policy for the specified computer or user account
    /// </summary>
    public interface IGroupPolicyResolver : IDisposable
    {
        /// <summary>
        /// Gets the affecting group policy object for specified AD object.
        /// </summary>
        /// <param name="distinguishedName">The distinguished name of the AD container object (users, groups, computers, OUs, domain).</param>
        /// <returns><c>GroupPolicyObject</c></returns>
        GroupPolicyObject GetAffectingPolicy(string distinguishedName);
    }
}
