using System;
using System.Globalization;

namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// Directory object reference whose name is stored lowercased with the invariant culture, so
	/// names from different sources compare alike.
	/// </summary>
	public class ActiveDirectoryObjectName
	{
		private readonly string _ldapPath;
		private readonly Domain _myDomain;
		private readonly string _dnsName = string.Empty;

		/// <summary>
		/// Initializes a new instance of the ActiveDirectoryObjectName class.
		/// </summary>
		/// <param name="name">The name of the object.</param>
		/// <param name="ldapPath">The LDAP path of the object.</param>
		/// <param name="myDomain">The domain that the object is part of.</param>
        public ActiveDirectoryObjectName(string name, string ldapPath, Domain myDomain)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // Invariant lowering avoids culture-specific mappings; for example "DOMAIN\ADMIN"
            // becomes "domain\admin" on any machine locale.
            Name = name.ToLower(CultureInfo.InvariantCulture);
            _ldapPath = ldapPath;
            _myDomain = myDomain;
        }


		/// <summary>
		/// Initializes a new instance of the ActiveDirectoryObjectName class.
		/// </summary>
		/// <param name="name">The name of the object.</param>
		/// <param name="ldapPath">The LDAP path of the object.</param>
		/// <param name="myDomain">The domain that the object is part of.</param>
		/// <param name="dnsName">The DNS name of the object.</param>
		public ActiveDirectoryObjectName(string name, string ldapPath, Domain myDomain, string dnsName)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			Name = name.ToLower(CultureInfo.InvariantCulture);
			_ldapPath = ldapPath;
			_myDomain = myDomain;
			// Only this constructor sets a DNS name; the other leaves it as string.Empty, never
			// null.
			_dnsName = dnsName;
		}


		/// <summary>
		/// Gets the domain.
		/// </summary>
		/// <value>The domain.</value>
		public Domain MyDomain
		{
			get { return _myDomain; }
		}


		/// <summary>
		/// Gets the DNS name.
		/// </summary>
		/// <value>The DNS name.</value>
		public string DnsName
		{
			get { return _dnsName; }
		}


		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets the LDAP path.
		/// </summary>
		/// <value>The LDAP path.</value>
		public string LdapPath
		{
			get { return _ldapPath; }
		}

		public override string ToString()
        {
            return Name;
        }
	}
}
