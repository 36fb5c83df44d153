namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// Contains an AD Objects name and LDAP path
	/// </summary>
	public class AdObjectName
	{
		string name;
		readonly string ldapPath;
		readonly string dnsName = "";
		readonly Domain myDomain;
		
		public AdObjectName(string name, string ldapPath, Domain myDomain)
		{
			// Names are kept in lower case; the Name setter stores its value without lowering it.
			this.name = name.ToLower();
			this.ldapPath = ldapPath;
			this.myDomain = myDomain;
		}
		public AdObjectName(string name, string ldapPath, Domain myDomain, string dnsName)
		{
			this.name = name.ToLower();
			this.ldapPath = ldapPath;
			this.myDomain = myDomain;
			// DnsName is empty unless this constructor is used.
			this.dnsName = dnsName;
		}
		
		/// <summary>
		/// Returns the domain that the AD object belongs to
		/// </summary>
		public Domain MyDomain
		{
			get { return myDomain; }
		}
		
		public string DnsName
		{
			get { return dnsName; }
		}

		/// <summary>
		/// The name of the AD object
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// The LDAP path of the AD object
		/// </summary>
		public string LdapPath
		{
			get
			{
				return ldapPath;
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
