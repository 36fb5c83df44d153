using System.Collections.Generic;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Define a class that can parse a full distinguished name into its component parts
    /// </summary>
    public interface IDistinguishedNameConverter
    {
        /// <summary>
        /// Splits a distinguished name; for example, a DN ending in DC parts yields its OU and CN
        /// names separately from the domain.
        /// </summary>
        IList<string> GetOuAndContainerNames(string distinguishedName);
        bool IsValidFormat(string name);
        string GetDomainPart(string distinguishedName);
        string GetParent(string distinguishedName);
        /// <summary>
        /// The parameter name is left as it is declared.
        /// </summary>
        string GetName(string didistinguishedName);
    }
}
