/*
 * Holds a directory object's name, user principal name and LDAP path as an immutable value with
 * field-wise equality; DnsName looks the computer up by path again on every access.
 */
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant
{
	public class ADObject
	{
		public string Name { get; private set; }

		public string Upn { get; private set; }

		public string LdapPath { get; private set; }

		/// <summary>
		/// The DNS name of the computer this object is, read from the directory.
		/// </summary>
		public NameDns DnsName
		{
			get { return new ComputerIdentity(LdapPath).DnsName; }
		}

		public ADObject(string name, string upn, string ldapPath)
		{
			Name = name;
			Upn = upn;
			LdapPath = ldapPath;
		}

		public override string ToString()
		{
			return Name;
		}

		public bool Equals(ADObject other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.Name, Name) && Equals(other.Upn, Upn) && Equals(other.LdapPath, LdapPath);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Because of the exact-type check, an instance of a derived class never equals an
			// ADObject.
			if (obj.GetType() != typeof(ADObject)) return false;
			return Equals((ADObject)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Equal objects get equal hashes: with Name hash h1, Upn hash h2 and LdapPath hash
				// h3 the result is ((h1*397)^h2)^h3, where a null field counts as 0 and overflow
				// wraps.
				var result = (Name != null ? Name.GetHashCode() : 0);
				result = (result * 397) ^ (Upn != null ? Upn.GetHashCode() : 0);
				result = result ^ (LdapPath != null ? LdapPath.GetHashCode() : 0);
				return result;
			}
		}
	}
}
