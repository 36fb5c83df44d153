using System.Collections.Generic;
using Dalnovik.Identity;

namespace Dalnovik.ActiveDirectory
{
    /// <summary>
    /// Default lets the system choose a domain controller, Writable requires a writable one, and
    /// Specific uses the dcName that is passed in.
    /// </summary>
    public enum DCOption
    {
        Default,
        Writable,
        Specific
    }

    /// <summary>
    /// Manages service connection point objects in Active Directory. A null computer or dcName
    /// falls back to defaults, such as the local computer and any available domain controller.
    /// </summary>
    public interface IScpFactory
    {
        /// <summary>
        /// Creates an Scp object.
        /// </summary>
        /// <param name="scpName">The name of the Scp object to be created</param>
        /// <param name="serviceBindingInformation">The service binding information to be stored in the Scp object</param>
        /// <param name="keywords">The keywords to be stored in the Scp object</param>
        /// <param name="computer">The computer identity used for querying the AD</param>
        /// <param name="dcName">The domain controller to connect to.</param>
        Scp Create(string scpName, Dictionary<string, string> serviceBindingInformation, Dictionary<string, string> keywords, ComputerIdentity computer = null, string dcName = null);
        bool Exists(string scpName, ComputerIdentity computer = null, string dcName = null);
        Scp Open(string scpName, ComputerIdentity computer = null, string dcName = null);
        void Remove(string scpName, ComputerIdentity computerIdentity = null, string dcName = null);
        /// <summary>
        /// Filters are key-value pairs here; FindLegacy matches plain strings for objects stored in
        /// the older format.
        /// </summary>
        IList<Scp> Find(string scpName, string domainDns = null, IDictionary<string, string> keywordFilter = null, IDictionary<string, string> bindingInformationFilter = null);
        IList<Scp> FindLegacy(string scpName, string domainDns = null, IEnumerable<string> keywordFilter = null, IEnumerable<string> bindingInformationFilter = null);
        /// <summary>
        /// Writes back changes made to an opened or found Scp object; a null dcName lets the
        /// directory choose.
        /// </summary>
        void Save(Scp scp, string dcName = null);
    }
}
