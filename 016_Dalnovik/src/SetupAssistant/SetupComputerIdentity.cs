using System.DirectoryServices.ActiveDirectory;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Facts about computers that the setup steps and dialogs ask for.
    /// </summary>
    public static class SetupComputerIdentity
    {
        /// <summary>
        /// True when this computer is joined to an Active Directory domain.
        /// </summary>
        public static bool LocalComputerIsInDomain()
        {
            try
            {
                Domain.GetComputerDomain();
                return true;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// The DNS host name of a computer given by any name ComputerIdentity accepts, an LDAP path
        /// included.
        /// </summary>
        public static string GetDnsName(string computerName)
        {
            return new ComputerIdentity(computerName).DnsName.Value;
        }
    }
}
