using System;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Group policy resoleve factory
    /// </summary>
    public interface IGroupPolicyResolverFactory
    {
        /// <summary>
        /// Creates the user group policy resolver.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="extensionGuid">The CSE GUID.</param>
        /// <param name="adminToolGuid">The admin tool GUID.</param>
        /// <param name="dcName">Name of the domain conotrller.</param>
        /// <returns>The group policy resolved instance.</returns>
        IGroupPolicyResolver CreateUserGpoResolver(string domainName, Guid extensionGuid, Guid? adminToolGuid = null, string dcName = null);

        /// <summary>
        /// Creates the computer group policy resolver.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="extensionGuid">The CSE GUID.</param>
        /// <param name="adminToolGuid">The admin tool GUID</param>
        /// <param name="dcName">Name of the domain conotrller.</param>
        /// <returns>The group policy resolved instance.</returns>
        IGroupPolicyResolver CreateComputerGpoResolver(string domainName, Guid extensionGuid, Guid? adminToolGuid = null, string dcName = null);
    }
}
