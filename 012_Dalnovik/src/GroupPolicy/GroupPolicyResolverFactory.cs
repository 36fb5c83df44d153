/*
 * Builds a GroupPolicyResolver for the user or the computer part of Group Policy, given a client
 * extension GUID and an optional admin tool GUID. It resolves the domain, falling back to the
 * current computer's domain when no name is given. It then loads the matching GPOs through one
 * shared GpoSearchHelper and hands them, with a new LdapConnection, to the resolver.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyResolverFactory : IGroupPolicyResolverFactory
    {
        public IGroupPolicyResolver CreateUserGpoResolver(string domainName, Guid extensionGuid, Guid? adminToolGuid = null, string dcName = null)
        {
            Tracer.LogEntrance(domainName, extensionGuid, adminToolGuid, dcName);

            var domain = GetDomain(domainName);
            // Because the resolved domain's DNS name is passed on, the helper's fallback to the
            // current user's domain applies only if that name is empty.
            var groupPolicyObjects = _gpoSearchHelper.LoadUserGpos(domain.DnsName.Value, dcName, extensionGuid, adminToolGuid);

            return Tracer.LogExit(CreateResolver(domain, dcName, groupPolicyObjects));
        }

        public IGroupPolicyResolver CreateComputerGpoResolver(string domainName, Guid extensionGuid, Guid? adminToolGuid = null, string dcName = null)
        {
            Tracer.LogEntrance(domainName, extensionGuid, adminToolGuid, dcName);

            var domain = GetDomain(domainName);
            var groupPolicyObjects = _gpoSearchHelper.LoadComputerGpos(domain.DnsName.Value, dcName, extensionGuid, adminToolGuid);

            return Tracer.LogExit(CreateResolver(domain, dcName, groupPolicyObjects));
        }

        private readonly GpoSearchHelper _gpoSearchHelper = new GpoSearchHelper();

        private static DomainIdentity GetDomain(string domainName)
        {
            Tracer.LogEntrance(domainName);

            var domain = string.IsNullOrEmpty(domainName)
                ? DomainIdentity.FromCurrentComputer()
                : new DomainIdentity(domainName);

            return Tracer.LogExit(domain);
        }

        private static IGroupPolicyResolver CreateResolver(DomainIdentity domain, string dcName, IEnumerable<GroupPolicyObject> gpos)
        {
            Tracer.LogEntrance(domain, dcName, gpos);

            // Without a DC name the connection targets the domain's DNS name; a DC name is first
            // turned into its DNS name through ComputerIdentity.
            var computer = string.IsNullOrEmpty(dcName)
                               ? domain.DnsName.Value
                               : FormatDcName(dcName);

            // The connection is not disposed here; it goes to the resolver together with the GPO
            // list.
            var connection = NewConnection(computer);
            var resolver = new GroupPolicyResolver(connection, gpos);

            return Tracer.LogExit(resolver);
        }

        /// <summary>
        /// Only a directory identifier is built, and LdapConnection connects on its first request.
        /// </summary>
        private static LdapConnection NewConnection(string domainOrDc = null)
        {
            var id = new LdapDirectoryIdentifier(domainOrDc);
            return new LdapConnection(id);
        }

        private static string FormatDcName(string dcName)
        {
            return new ComputerIdentity(dcName).DnsName.Value;
        }
    }
}
