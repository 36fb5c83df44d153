using System.Collections.Generic;
using System.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.GroupPolicy;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// The group policy objects of the domain this computer is in: listed for the GPO dialog, or
    /// created and linked to a container.
    /// </summary>
    public static class SetupGpoManager
    {
        /// <summary>
        /// Every group policy object of the computer's domain.
        /// </summary>
        public static IEnumerable<GpoInfo> GetPolicies()
        {
            Tracer.LogEntrance();
            var policies = new GroupPolicyLoader().GetGroupPolicyObjects(DomainIdentity.FromCurrentComputer())
                .Select(gpo => new GpoInfo((GroupPolicyObject)gpo)).ToList();
            return Tracer.LogExit(policies);
        }

        /// <summary>
        /// Creates a group policy object with the given name in the computer's domain and links it
        /// to the container at ldapPath.
        /// </summary>
        public static GpoInfo CreateCurrentComputerGpoInfo(string name, string ldapPath)
        {
            Tracer.LogEntrance(name, ldapPath);
            var persister = new GroupPolicyComPersister();
            var gpoPath = persister.New(DomainIdentity.FromCurrentComputer().LdapPath.Value, name);
            var gpo = new GroupPolicyLoader().GetGroupPolicyObjectByPath(gpoPath);
            var gpoInfo = new GpoInfo((GroupPolicyObject)gpo);
            gpoInfo.AddLink(new GpoLinkInfo((GroupPolicyLink)persister.NewLink(gpo, ldapPath)));
            return Tracer.LogExit(gpoInfo);
        }
    }
}
