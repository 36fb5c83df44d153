using System;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of an LDAP path: "LDAP://" with an optional server part and a distinguished
    /// name, for example "LDAP://dc1.example.local/CN=PC1,DC=example,DC=local".
    /// </summary>
    public class NameLdapPath
    {
        internal const string Prefix = "LDAP://";

        /// <summary>
        /// Initializes a new instance of the <see cref="NameLdapPath"/> class.
        /// </summary>
        /// <param name="value">The LDAP path.</param>
        /// <exception cref="ArgumentException">The value is not an LDAP path.</exception>
        public NameLdapPath(string value)
        {
            IsValidFormat(value, true);
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is an LDAP path holding a distinguished name. The prefix is
        /// matched as "LDAP://" in capitals, the only form the LDAP provider takes.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is an LDAP path; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return IsValidFormat(value, false);
        }

        private static bool IsValidFormat(string value, bool throwOnMismatch)
        {
            string server;
            string distinguishedName;
            var returnValue = TrySplit(value, out server, out distinguishedName)
                && NameDistinguished.IsValidFormat(distinguishedName);
            if (!returnValue && throwOnMismatch)
            {
                throw new ArgumentException("'" + value + "' is not an LDAP path", "value");
            }
            return returnValue;
        }

        /// <summary>
        /// Splits the part after "LDAP://" at its first '/' into server and distinguished name. A part
        /// before that '/' holding a '=' belongs to the name, so there is no server then.
        /// </summary>
        private static bool TrySplit(string value, out string server, out string distinguishedName)
        {
            server = null;
            distinguishedName = null;
            if (value == null || !value.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }
            var rest = value.Substring(Prefix.Length);
            var slash = rest.IndexOf('/');
            if (slash >= 0 && rest.IndexOf('=', 0, slash) < 0)
            {
                server = rest.Substring(0, slash);
                rest = rest.Substring(slash + 1);
            }
            distinguishedName = rest.Replace(@"\/", "/");
            return true;
        }

        /// <summary>
        /// Gets the server named in the path.
        /// </summary>
        /// <returns>The server part, or null when the path names none.</returns>
        public string GetDomainController()
        {
            string server;
            string distinguishedName;
            TrySplit(Value, out server, out distinguishedName);
            return server;
        }

        /// <summary>
        /// Gets the distinguished name in the path, without the server part.
        /// </summary>
        /// <returns>The distinguished name.</returns>
        public NameDistinguished ToDistinguishedName()
        {
            string server;
            string distinguishedName;
            TrySplit(Value, out server, out distinguishedName);
            return new NameDistinguished(distinguishedName);
        }

        /// <summary>
        /// Returns the value of this name.
        /// </summary>
        /// <returns>The value of this name.</returns>
        public override string ToString()
        {
            return Value;
        }
    }
}
