namespace Dalnovik.GroupPolicy
{
    public enum LinkType
    {
        Domain,

        Ou,

        Site,
    }

    public interface IGroupPolicyLink
    {
        string LdapPath { get; }

        System.Guid GpoGuid { get; }

        LinkType LinkType { get; }
    }
}
