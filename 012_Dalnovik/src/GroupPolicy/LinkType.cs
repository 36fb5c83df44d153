/*
 * Kinds of directory container a link can sit on: domain, OU, site.
 */
namespace Dalnovik.GroupPolicy
{
    public enum LinkType
    {
        Domain = 0,
        Ou = 1,
        Site = 2
    }
}
