/*
 * Describes one Group Policy object: its GUID, display name, file and LDAP paths, overall version,
 * and user and computer parts.
 */
namespace Dalnovik.GroupPolicy
{
    using System;

    public interface IGroupPolicyObject
    {
        Guid Id { get; }

        string DisplayName { get; }

        string FilePath { get; }

        string LdapPath { get; }

        int Version { get; }

        IGroupPolicyPart UserPart { get; }

        IGroupPolicyPart ComputerPart { get; }
    }
}
