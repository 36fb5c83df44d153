/*
 * Builds an IGroupPolicyObject from an XML string for the one part of a policy object chosen by
 * GpoPart.
 */
namespace Dalnovik.GroupPolicy
{
    public interface IGroupPolicyCseParser
    {
        IGroupPolicyObject Load(GpoPart gpoPart, string gpoXml);
    }
}
