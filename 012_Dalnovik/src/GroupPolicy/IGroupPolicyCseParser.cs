namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Client-side extension parser
    /// </summary>
    public interface IGroupPolicyCseParser
    {
        /// <summary>
        /// Parses the group policy object
        /// </summary>
        /// <param name="gpoPart">The group policy object part, where xml file sits in folder.</param>
        /// <param name="gpoXml">The gpo XML.</param>
        /// <returns>The instance of a <c>GroupPolicyObject</c> class.</returns>
        GroupPolicyObject Load(GpoPart gpoPart, string gpoXml);
    }
}
