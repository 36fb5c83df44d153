namespace Dalnovik.GroupPolicy
{
    public enum LinkType
    {
        Domain,

        Ou,

        /// <summary>
        /// The name the loaders and persisters use for a link on an organizational unit.
        /// </summary>
        OrganizationalUnit = Ou,

        OrganizationUnit = Ou,

        Site,
    }

    public interface IGroupPolicyLink
    {
        string LdapPath { get; }

        System.Guid GpoGuid { get; }

        LinkType LinkType { get; }
    }
}
