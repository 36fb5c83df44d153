using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.ActiveDirectory
{
	/// <summary>
	/// Opens LDAP connections for the searcher and writer.
	/// </summary>
	public static class LdapConnectionHelper
	{
		/// <summary>
		/// Splits a distinguished name at the commas that are not escaped.
		/// </summary>
		private static readonly Regex PartSeparator = new Regex(@"(?<!\\),");

		/// <summary>
		/// Opens a connection to the given domain or domain controller. Without one, the connection
		/// goes to the domain the DC parts of the name make up ("DC=example,DC=local" gives
		/// "example.local"), or to the default server when the name has none.
		/// </summary>
		/// <param name="dn">The object the connection is for.</param>
		/// <param name="domainOrDc">The DNS name of a domain or domain controller; null or empty to derive it from <paramref name="dn"/>.</param>
		/// <returns>The connection; the caller disposes it.</returns>
		public static LdapConnection NewConnection(NameDistinguished dn, string domainOrDc)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, dn, domainOrDc);
			var server = String.IsNullOrEmpty(domainOrDc) ? GetDomainDnsName(dn) : domainOrDc;
			var connection = new LdapConnection(new LdapDirectoryIdentifier(server));
			return Tracer.LogExit(LogLevels.ExtraVerbose, connection);
		}

		/// <summary>
		/// Opens a connection to the given domain or domain controller, see <see cref="NewConnection(NameDistinguished, string)"/>.
		/// </summary>
		public static LdapConnection NewConnection(NameDistinguished dn, NameDns domainOrDc)
		{
			return NewConnection(dn, domainOrDc == null ? null : domainOrDc.Value);
		}

		private static string GetDomainDnsName(NameDistinguished dn)
		{
			var domainParts = PartSeparator.Split(dn.Value)
				.Select(part => part.Split(new[] { '=' }, 2))
				.Where(pair => pair[0].Trim().Equals("DC", StringComparison.OrdinalIgnoreCase))
				.Select(pair => pair[1].Trim())
				.ToArray();
			return domainParts.Length == 0 ? null : String.Join(".", domainParts);
		}
	}
}
