/*
 * Creates, reads, updates, deletes and searches serviceConnectionPoint objects stored directly
 * under a computer object in Active Directory, converting between directory entries and Scp
 * values. Public methods fill a missing computer with the local one and a missing DC with one
 * located in the domain, build the SCP's distinguished name from the computer DN, and then read
 * through DirectorySearcher or write through DirectoryWriter against that single DC. Create and
 * Save share CreateAttributeUpdateList, so both write the same attribute set. Open and Find share
 * GetAllAttributeNames and CreateInstance for reading. Searches build an escaped LDAP filter that
 * ANDs every clause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using System.DirectoryServices.ActiveDirectory;
using Dalnovik.Identity;
using Dalnovik.Diagnostics;

namespace Dalnovik.ActiveDirectory
{
	public class ScpFactory : IScpFactory
	{
		/// <summary>
		/// Object class given to DirectoryWriter.Add when Create makes a new entry; Open's and the
		/// search filters' objectCategory clauses use the same name as a literal.
		/// </summary>
		private const string ScpADClassName = "serviceConnectionPoint";
		private const string AttributeNameServiceDNSName = "serviceDNSName";
		private const string AttributeNameServiceBindingInformation = "serviceBindingInformation";
		private const string AttributeNameKeywords = "keywords";
		private const string AttributeNameWhenCreated = "whenCreated";
		private const string AttributeNameFlags = "flags";
		private const string AttributeNameProxyAddresses = "proxyAddresses";
		private const string AttributeNameUrl = "url";

		public Scp Create(
			string scpName,
			Dictionary<string, string> serviceBindingInformation, Dictionary<string, string> keywords,
			ComputerIdentity computer = null, string dcName = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scpName, computer, serviceBindingInformation, keywords);

			// Create locates a writable DC in the current computer's domain, not in the given
			// computer's domain as Exists and Open do.
			computer = computer ?? ComputerIdentity.FromLocal();
			dcName = dcName ?? GetDcName(DomainIdentity.FromCurrentComputer(), DCOption.Writable);

			var scpDn = BuildScpDn(computer.DistinguishedName, scpName);

			// The check runs before any directory access, so a computer without a DNS name makes
			// Create fail without writing anything.
			if (!computer.HasDnsName)
			{
				var errorMessage = String.Format(
					"The computer '{0}' does not have a dnsHostName on its AD object",
					computer.DistinguishedName);
				throw new Exception(errorMessage);
			}

			// A new Scp starts with flags 0, an empty proxy address and url, and no creation time;
			// the empty proxy address and url are written to the directory as well.
			var scp = new Scp(scpDn, computer.DnsName.Value, dcName, 0, serviceBindingInformation, keywords, String.Empty, String.Empty, null);

			// If an object already exists at the DN, its attributes are overwritten through Save
			// instead of failing, so calling Create twice acts as an update.
			var entry = DirectorySearcher.FindDirectoryObject(scpDn, null, dcName);

			if (entry == null)
			{
				var attributes = CreateAttributeUpdateList(scp);
				DirectoryWriter.Add(new NameDistinguished(scpDn), ScpADClassName, attributes, CreateNameDns(dcName), null);
			}
			else
			{
				Save(scp, dcName);
			}

			return Tracer.LogExit(LogLevels.Verbose, scp);
		}

		/// <summary>
		/// Builds the update list used by both Create and Save. serviceDNSNameType is always
		/// written as "A". whenCreated and flags are read back by CreateInstance but never written
		/// here.
		/// </summary>
		private static IEnumerable<AttributeUpdate> CreateAttributeUpdateList(
			Scp scp
			) {
			var scpServiceBindingInformation = scp.Bindings.ToStringArray();
			var scpKeywords = scp.Keywords.ToStringArray();
			var scpServiceDnsName = scp.ComputerDnsName;
			var scpProxyAddress = scp.ProxyAddress;
			var scpUrl = scp.Url;
			
			var attributes = new List<AttributeUpdate>()
			{
				new AttributeUpdate(AttributeNameServiceBindingInformation, scpServiceBindingInformation),
				new AttributeUpdate(AttributeNameKeywords, scpKeywords),
				new AttributeUpdate(AttributeNameServiceDNSName, scpServiceDnsName),
				new AttributeUpdate("serviceDNSNameType", "A"),
				new AttributeUpdate(AttributeNameProxyAddresses, scpProxyAddress),
				new AttributeUpdate(AttributeNameUrl, scpUrl)
			};
			return attributes;
		}

		/// <summary>
		/// Checks only the DN under the given computer, on any DC of that computer's domain (not
		/// necessarily writable), and returns false rather than throwing when nothing is there.
		/// </summary>
		public bool Exists(
			string scpName,
			ComputerIdentity computer = null,
			string dcName = null)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, computer, dcName);

			computer = computer ?? ComputerIdentity.FromLocal();
			dcName   = dcName   ?? GetDcName(computer.Domain);

			var directoryEntry = GetScpEntry(scpName, computer, dcName);
			
			return Tracer.LogExit(LogLevels.ExtraVerbose, directoryEntry != null);
		}

		public Scp Open(
			string scpName,
			ComputerIdentity computer = null,
			string dcName = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scpName, computer, dcName);

			computer = computer ?? ComputerIdentity.FromLocal() ;
			dcName = dcName ?? GetDcName(computer.Domain);

			var scpDn = BuildScpDn(computer.DistinguishedName, scpName);
			// The objectCategory filter makes a non-SCP object at that DN count as not found,
			// which raises ScpNotFoundException.
			var entry = DirectorySearcher.FindDirectoryObject(scpDn, GetAllAttributeNames(), dcName, "(objectCategory=serviceConnectionPoint)");
			if (entry == null)
			{
				throw Tracer.LogExit(LogLevels.Verbose, new ScpNotFoundException());
			}
			var result = CreateInstance(entry, dcName);

			return Tracer.LogExit(LogLevels.Verbose, result);
		}

		public void Remove(string scpName, ComputerIdentity computerIdentity = null, string dcName = null)
		{
			Tracer.LogEntrance(scpName, computerIdentity, dcName);

			computerIdentity = computerIdentity ?? ComputerIdentity.FromLocal();
			// Deletion targets a writable DC of the current computer's domain, as Create does.
			dcName = dcName ?? GetDcName(DomainIdentity.FromCurrentComputer(), DCOption.Writable);

			var entry = GetScpEntry(scpName, computerIdentity, dcName);
			var dn = new NameDistinguished(entry.DistinguishedName);
			DirectoryWriter.Delete(dn, CreateNameDns(dcName));

			Tracer.LogExit();
		}

		/// <summary>
		/// Each keyword or binding pair becomes a clause such as (keywords=key=value), and every
		/// clause must match.
		/// </summary>
		public IList<Scp> Find(
			string scpName,
			string domainDns = null,
			IDictionary<string, string> keywordFilter = null,
			IDictionary<string, string> bindingInformationFilter = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scpName, keywordFilter, bindingInformationFilter);
			var filter = ConstructScpSearchFilter(scpName, keywordFilter, bindingInformationFilter);
			var result = Find(scpName, domainDns, filter);

			return Tracer.LogExit(LogLevels.Verbose, result);
		}

		/// <summary>
		/// Each plain string is matched against the whole attribute value, for example
		/// (keywords=Ver=2).
		/// </summary>
		public IList<Scp> FindLegacy(
			string scpName,
			string domainDns = null,
			IEnumerable<string> keywordFilter = null,
			IEnumerable<string> bindingInformationFilter = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scpName, keywordFilter, bindingInformationFilter);
			var filter = ConstructScpSearchFilter(scpName, keywordFilter, bindingInformationFilter);
			var result = Find(scpName, domainDns, filter);

			return Tracer.LogExit(LogLevels.Verbose, result);
		}

		public void Save(Scp scp, string dcName)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scp, dcName);

			// The DC is chosen in order: the argument, then the DC the Scp was read from, then a
			// located writable DC.
			if (String.IsNullOrEmpty(dcName))
			{
				dcName = String.IsNullOrEmpty(scp.DomainControllerSource)
					? GetDcName(DomainIdentity.FromCurrentComputer(), DCOption.Writable)
					: scp.DomainControllerSource;
			}

			var entry = GetScpEntry(scp.DistinguishedName, dcName);
				
			Save(entry, scp, dcName);
			Tracer.LogExit(LogLevels.Verbose);
		}

		/// <summary>
		/// An empty domainDns falls back to the current computer's domain. Entries whose parsing
		/// throws InvalidScpDataException are logged and skipped, so one malformed SCP does not
		/// abort the whole result.
		/// </summary>
		private static IList<Scp> Find(string scpName, string domainDns, string filter)
		{
			Tracer.LogEntrance(LogLevels.Verbose, scpName, domainDns, filter);

			var scpList = new List<Scp>();

			var domain = String.IsNullOrEmpty(domainDns)
				? DomainIdentity.FromCurrentComputer()
				: new DomainIdentity(domainDns);

			var dcName = GetDcName(domain);
			var scpEntries = DirectorySearcher.FindDirectoryObjects(
				domain.DistinguishedName.Value,
				GetAllAttributeNames(),
				filter,
				true,
				dcName);

			foreach (var scpEntry in scpEntries)
			{
				try
				{
					scpList.Add(CreateInstance(scpEntry, dcName));
				}
				catch (InvalidScpDataException e)
				{
					Tracer.Log(
						"Could not parse SCP in '{0}': '{1}'",
						scpEntry.DistinguishedName,
						e.Message);
				}
			}

			return Tracer.LogExit(LogLevels.Verbose, scpList);
		}

		/// <summary>
		/// Example: scpName "Svc" and computer DN "CN=HOST1,OU=Servers,DC=corp,DC=local" give
		/// "CN=Svc,CN=HOST1,OU=Servers,DC=corp,DC=local". scpName is inserted as is, without DN
		/// escaping.
		/// </summary>
		public static string BuildScpDn(NameDistinguished computerDn, string scpName)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, computerDn, scpName);

			var scpDn = String.Format(
				"CN={0},{1}",
				scpName,
				computerDn.Value);

			return Tracer.LogExit(LogLevels.ExtraVerbose, scpDn);
		}

		/// <summary>
		/// Attributes requested by Open and Find; this list must cover everything CreateInstance
		/// reads, or those values come back missing.
		/// </summary>
		private static IEnumerable<string> GetAllAttributeNames()
		{
			yield return AttributeNameServiceDNSName;
			yield return AttributeNameServiceBindingInformation;
			yield return AttributeNameKeywords;
			yield return AttributeNameWhenCreated;
			yield return AttributeNameFlags;
			yield return AttributeNameProxyAddresses;
			yield return AttributeNameUrl;
		}

		private static Scp CreateInstance(SearchResultEntry sr, string domainControllerSource)
		{
			var dn = sr.DistinguishedName;
			var dnsName = sr.ReadString(AttributeNameServiceDNSName);
			var serviceBindingInformation = sr.ReadStringList(AttributeNameServiceBindingInformation).FromStringArray();
			var keywords = sr.ReadStringList(AttributeNameKeywords).FromStringArray();
			// A missing whenCreated becomes default(DateTime) instead of null.
			var whenCreated = sr.ReadDateTime(AttributeNameWhenCreated).GetValueOrDefault();
			var flags = sr.ReadInt(AttributeNameFlags, 0);
			// proxyAddresses is read as a single string, matching the single value
			// CreateAttributeUpdateList writes.
			var proxyAddress = sr.ReadString(AttributeNameProxyAddresses);
			var url = sr.ReadString(AttributeNameUrl);
			
			var scp = new Scp(dn, dnsName, domainControllerSource, flags, serviceBindingInformation, keywords, proxyAddress, url, whenCreated);

			return scp;
		}

		private static void Save(SearchResultEntry directoryEntry, Scp scp, string dcName = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, directoryEntry, scp);

			var attributes = CreateAttributeUpdateList(scp);

			DirectoryWriter.Update(new NameDistinguished(scp.DistinguishedName), attributes, CreateNameDns(dcName), null);

			Tracer.LogExit(LogLevels.Verbose);
		}

		/// <summary>
		/// Null passes through as null, so callers without a DC name hand null to DirectoryWriter
		/// instead of calling NameDns.FromComputer.
		/// </summary>
		private static NameDns CreateNameDns(string computerName)
		{
			if (computerName == null)
			{
				return null;
			}
			return NameDns.FromComputer(computerName);
		}

		private static SearchResultEntry GetScpEntry(string scpName, ComputerIdentity computer, string dcName)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, scpName, computer, dcName);

			var scpDn = BuildScpDn(computer.DistinguishedName, scpName);

			var scpEntry = GetScpEntry(scpDn, dcName);
			
			return Tracer.LogExit(LogLevels.ExtraVerbose, scpEntry);
		}

		/// <summary>
		/// Rejects both null and empty DC names. When no object exists at the DN it returns null,
		/// which Exists turns into false.
		/// </summary>
		private static SearchResultEntry GetScpEntry(string scpDn, string dcName)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, scpDn, dcName);

			if (String.IsNullOrEmpty(dcName))
			{
				throw Tracer.LogExit(LogLevels.ExtraVerbose, new ArgumentNullException("dcName"));
			}

			var entry = DirectorySearcher.FindDirectoryObject(scpDn, null, dcName);

			return Tracer.LogExit(LogLevels.ExtraVerbose, entry);
		}

		/// <summary>
		/// Resolves a DC through System.DirectoryServices.ActiveDirectory using the domain's DNS
		/// name. Writable maps to LocatorOptions.WriteableRequired. The Domain and DomainController
		/// objects are disposed, so only the DC name string leaves this method.
		/// </summary>
		private static string GetDcName(
			DomainIdentity domainIdentity,
			DCOption dcOption = DCOption.Default)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, domainIdentity, dcOption);
			using (var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainIdentity.DnsName.Value)))
			{
				using (var dc = dcOption == DCOption.Writable
					? domain.FindDomainController(LocatorOptions.WriteableRequired)
					: domain.FindDomainController())
				{
					return Tracer.LogExit(LogLevels.ExtraVerbose, dc.Name);
				}
			}
		}

		private static string ConstructScpSearchFilter(
			string scpName,
			IEnumerable<KeyValuePair<string, string>> keywordFilter,
			IEnumerable<KeyValuePair<string, string>> bindingInformationFilter)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, scpName, keywordFilter, bindingInformationFilter);

			// Example: scpName "Svc" with keyword pair Ver/2 gives
			// "(&(objectCategory=serviceConnectionPoint)(cn=Svc)(&(keywords=Ver=2)))"; null
			// filters add no nested group.
			var filter = "(&"; // Opening search query
			filter += "(objectCategory=serviceConnectionPoint)";
			filter += "(cn=" + EscapeFilterValue(scpName) + ")";
			filter += ConstructKeywordsFilter(keywordFilter);
			filter += ConstructBindingsFilter(bindingInformationFilter);
			filter += ")"; // Closing search query

			return Tracer.LogExit(LogLevels.ExtraVerbose, filter);
		}

		private static string ConstructScpSearchFilter(
			string scpName,
			IEnumerable<string> keywordFilter,
			IEnumerable<string> bindingInformationFilter)
		{
			Tracer.LogEntrance(LogLevels.ExtraVerbose, scpName, keywordFilter, bindingInformationFilter);

			var filter = "(&"; // Opening search query
			filter += "(objectCategory=serviceConnectionPoint)";
			filter += "(cn=" + EscapeFilterValue(scpName) + ")";
			filter += ConstructKeywordsFilterLegacy(keywordFilter);
			filter += ConstructBindingsFilterLegacy(bindingInformationFilter);
			filter += ")"; // Closing search query

			return Tracer.LogExit(LogLevels.ExtraVerbose, filter);
		}

		/// <summary>
		/// Each pair becomes its own clause inside a nested AND, so every pair must equal some
		/// value of the multi-valued attribute. Key and value are escaped separately, and the "="
		/// between them is left literal.
		/// </summary>
		private static string ConstructBindingsFilter(IEnumerable<KeyValuePair<string, string>> bindingFilters)
		{
			if (bindingFilters != null)
			{
				var filter = String.Join(String.Empty, bindingFilters.Select(pair => String.Format("(serviceBindingInformation={0}={1})", EscapeFilterValue(pair.Key), EscapeFilterValue(pair.Value))).ToArray());
				return String.Format("(&{0})", filter);
			}
			else return string.Empty;
		}

		private static string ConstructKeywordsFilter(IEnumerable<KeyValuePair<string, string>> keywordFilters)
		{
			if (keywordFilters != null)
			{
				var filter = string.Join(string.Empty, keywordFilters.Select(pair => string.Format("(keywords={0}={1})", EscapeFilterValue(pair.Key), EscapeFilterValue(pair.Value))).ToArray());
				return string.Format("(&{0})", filter);
			}
			else return string.Empty;
		}

		private static string ConstructBindingsFilterLegacy(IEnumerable<string> bindingFilters)
		{
			if (bindingFilters != null)
			{
				var filter = String.Join(String.Empty, bindingFilters.Select(f => String.Format("(serviceBindingInformation={0})", EscapeFilterValue(f))).ToArray());
				return String.Format("(&{0})", filter);
			}
			else return String.Empty;
		}

		private static string ConstructKeywordsFilterLegacy(IEnumerable<string> keywordFilters)
		{
			if (keywordFilters != null)
			{
				var filter = String.Join(String.Empty, keywordFilters.Select(f => String.Format("(keywords={0})", EscapeFilterValue(f))).ToArray());
				return String.Format("(&{0})", filter);
			}
			else return String.Empty;
		}

		/// <summary>
		/// Escapes characters that are special in LDAP search filters as \ plus two hex digits;
		/// null and empty values are returned unchanged.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}
			// Backslash is replaced first; otherwise the backslashes added for *, ( and ) would be
			// escaped again. Example: "a*(b)" becomes "a\2a\28b\29".
			return value
				.Replace("\\", "\\5c")
				.Replace("*", "\\2a")
				.Replace("(", "\\28")
				.Replace(")", "\\29")
				.Replace("\0", "\\00");
		}
	}
}
