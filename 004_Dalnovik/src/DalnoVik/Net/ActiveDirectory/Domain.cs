using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace DalnoVik.Net.ActiveDirectory
{
	public class Domain : ADContainer
	{
		#region enums
		/// <summary>
		/// Values produced by DomainMode from the domain's msDS-Behavior-Version and, for version
		/// 0, nTMixedDomain.
		/// </summary>
		public enum DomainModes
		{
			Windows2000Mixed = 0,
			Windows2000Native = 1,
			Windows2003Interim = 2,
			Windows2003Native = 3,
			Unknown = 4
		}
		#endregion enums

		#region Win32
		#region structs etc
		/// <summary>
		/// Static cache shared by every caller of GetAllTrustedDomains. It is created on the first
		/// call and returned as-is afterwards, so later trust changes are not picked up.
		/// </summary>
		private static List<Domain> Domains = null;
		private enum ExtendedNameFormat
		{
			NameDnsDomain = 12
		}

		/// <summary>
		/// Bit flags that GetAllTrustedDomains ORs together to select which trusts
		/// DsEnumerateDomainTrusts returns.
		/// </summary>
		private enum DomainTrustType : int
		{
			InForest = 0x0001,
			DirectOutbound = 0x0002,
			Primary = 0x0008,
			DirectInbound = 0x0020
		}

		/// <summary>
		/// Field order and types must match the native trust record, because entries are read with
		/// Marshal.PtrToStructure and the pointer is stepped by Marshal.SizeOf of this struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct DS_DOMAIN_TRUSTS
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetbiosDomainName;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string DnsDomainName;
			[MarshalAs(UnmanagedType.U4)]
			internal uint Flags;
			[MarshalAs(UnmanagedType.U4)]
			internal uint ParentIndex;
			[MarshalAs(UnmanagedType.U4)]
			internal uint TrustType;
			[MarshalAs(UnmanagedType.U4)]
			internal uint TrustAttributes;
			internal IntPtr DomainSid;
			[MarshalAs(UnmanagedType.Struct)]
			internal Guid DomainGuid;
		}
		#endregion structs etc

		#region GetUserNameEx
		[DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetUserNameEx(ExtendedNameFormat extendedNameFormat, StringBuilder lpNameBuffer, ref int lpnSize);
		#endregion GetUserNameEx

		#region GetComputerNameEx
		private enum ComputerNameFormats
		{
			ComputerNameDnsDomain = 2
		}
		[DllImport("kernel32")]
		private static extern int GetComputerNameEx(ComputerNameFormats computerNameFormat, StringBuilder lpNameBuffer, ref int len);
		#endregion GetComputerNameEx

		#region DsGetDcName
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int DsGetDcName(
			[MarshalAs(UnmanagedType.LPTStr)] string ComputerName,
			[MarshalAs(UnmanagedType.LPTStr)] string DomainName,
			[MarshalAs(UnmanagedType.Struct)] ref Guid DomainGuid,
			[MarshalAs(UnmanagedType.LPTStr)] string SiteName,
			uint Flags,
			out IntPtr pBuf);
		#endregion DsGetDcName

		#region DsEnumerateDomainTrusts
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int DsEnumerateDomainTrusts(
			[MarshalAs(UnmanagedType.LPTStr)] string ComputerName,
			[MarshalAs(UnmanagedType.U4)] uint Flags,
			out IntPtr pBuf,
			out uint dwItems);
		#endregion DsEnumerateDomainTrusts

		#region NetApiBufferFree
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int NetApiBufferFree(IntPtr buf);
		#endregion NetApiBufferFree

		#region ConvertSidToStringSid
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int ConvertSidToStringSid(
			IntPtr pSID,
			out IntPtr strSID);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int ConvertSidToStringSid(
			byte[] pSID,
			out IntPtr strSID);
		#endregion ConvertSidToStringSid

		#region ConvertStringSidToSid
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int ConvertStringSidToSid(
			string strSID,
			out IntPtr pSID);
		#endregion ConvertStringSidToSid

		#region LocalFree
		[DllImport("kernel32.dll")]
		private static extern int LocalFree(IntPtr pHandle);
		#endregion LocalFree

		#region GetLengthSid
		[DllImport("advapi32.dll")]
		private static extern int GetLengthSid(IntPtr pSid);
		#endregion GetLengthSid
		#endregion Win32

		#region constructors
		public Domain(string ldapPath, string name)
			: base(ldapPath, name, "Domain", null)
		{
		}
		#endregion constructors

		#region properties
		/// <summary>
		/// A Domain is its own root, so walking up from any domain ends here.
		/// </summary>
		public override Domain RootDomain {
			get {
				return this;
			}
		}

		public DomainModes DomainMode
		{
			get
			{
				// A new DirectoryEntry is bound on every read, so the value reflects the directory
				// at call time.
				DirectoryEntry de = new DirectoryEntry(LDAPPath);
				int onlineDomainVersion;
				try
				{
					// A missing or unreadable attribute lands in the catch and is treated as
					// version 0, which sends the lookup to the nTMixedDomain check.
					onlineDomainVersion = (int)de.Properties["msDS-Behavior-Version"][0];
				}
				catch
				{
					onlineDomainVersion = 0;
				}
				switch (onlineDomainVersion)
				{
					case 0:
						// With version 0, nTMixedDomain decides the mode: a value of 0 gives
						// Windows2000Native and any other value gives Windows2000Mixed.
						return ((int)de.Properties["nTMixedDomain"][0]) == 0 ? DomainModes.Windows2000Native : DomainModes.Windows2000Mixed;
					case 1:
						return DomainModes.Windows2003Interim;
					case 2:
						return DomainModes.Windows2003Native;
					default:
						return DomainModes.Unknown;
				}
			}
		}

		public string PdcEmulatorName
		{
			get
			{
				DirectoryEntry de = new DirectoryEntry(LDAPPath);
				// fsmoRoleOwner on the domain head holds the distinguished name of the role
				// owner's object; it is rebound here so that its parent's dNSHostName can be read.
				de = new DirectoryEntry("LDAP://" + (string)de.Properties["fsmoRoleOwner"].Value);
				string DCname = (string)de.Parent.Properties["dNSHostName"][0];
				return DCname;
			}
		}

		public string RidMaster
		{
			get
			{
				// The spaces after commas in this DN must stay as written, since the RID manager
				// object is addressed under CN=System of this domain's naming context.
				DirectoryEntry de = new DirectoryEntry("LDAP://CN=RID Manager$, CN=System," + LDAPPath.Substring(7));
				de = new DirectoryEntry("LDAP://" + (string)de.Properties["fsmoRoleOwner"].Value);
				string DCname = (string)de.Parent.Properties["dNSHostName"][0];
				return DCname;
			}
		}

		public string InfrastructureMaster
		{
			get
			{
				DirectoryEntry de = new DirectoryEntry("LDAP://CN=Infrastructure, " + LDAPPath.Substring(7));
				de = new DirectoryEntry("LDAP://" + (string)de.Properties["fsmoRoleOwner"].Value);
				string DCname = (string)de.Parent.Properties["dNSHostName"][0];
				return DCname;
			}
		}
		/// <summary>
		/// NetBIOS name without trailing '$'
		/// </summary>
		public string NetBiosName
		{
			get
			{
				// Name + "/" forms the canonical name of the domain, for example "corp.local/",
				// which is translated to the SAM-compatible form.
				return NameTranslate.Translate(Name + "/", NameFormat.NameCanonical, NameFormat.NameSamCompatible);
			}
		}
		/// <summary>
		/// DNS name that our server hosts this domain under
		/// </summary>
		public string DnsName
		{
			get
			{
				// Uses the same canonical "name/" input as NetBiosName but asks for the DNS domain
				// format.
				return NameTranslate.Translate(Name + "/", NameFormat.NameCanonical, NameFormat.NameDnsDomain);
			}
		}
		#endregion properties

		#region methods

		/// <summary>
		/// Builds the list lazily. The Win32 buffer is walked entry by entry, an entry that fails
		/// is only traced and skipped, and the native buffer is freed before returning. Any failure
		/// outside the per-entry handler is logged to the event log and rethrown.
		/// </summary>
		public static List<Domain> GetAllTrustedDomains()
		{
			Diagnostics.Tracer.LogEntrance();
			if (Domains == null)
			{
				Domains = new List<Domain>();
				try
				{
					IntPtr buffer;
					uint count;
					// Passing null as the computer name enumerates the trusts seen from the local
					// machine.
					int error = DsEnumerateDomainTrusts(null, (uint)(DomainTrustType.InForest | DomainTrustType.DirectOutbound | DomainTrustType.Primary | DomainTrustType.DirectInbound), out buffer, out count);
					if (error != 0)
					{
						throw new Win32Exception(error, "Error Enumerating Trusts");
					}
					try
					{
						IntPtr trustPointer = buffer;
						int MarshalDomainTrusts = Marshal.SizeOf(typeof(DS_DOMAIN_TRUSTS));
						// The counter is compared as strictly below count, so with count 0 the
						// loop body never runs.
						for (int cntr = 0; cntr < count; cntr++)
						{
							try
							{
								// Create a DomainTrust from the current pointer
								DS_DOMAIN_TRUSTS domainTrusts = (DS_DOMAIN_TRUSTS)Marshal.PtrToStructure(trustPointer, typeof(DS_DOMAIN_TRUSTS));
								// convert the trust to its FQDN
								string fqDomainName;
								// A trust without a DNS name is converted from its NetBIOS name
								// through ConvertNetBiosToFqdnDomainName.
								if (domainTrusts.DnsDomainName != null)
								{
									fqDomainName = domainTrusts.DnsDomainName;
									if (Diagnostics.Tracer.Enabled)
									{
										Diagnostics.Tracer.Log("DnsDomainName is '{0}'", fqDomainName);
									}
								}
								else
								{
									// Windows NT 4.0 type domain.
									if (Diagnostics.Tracer.Enabled)
									{
										Diagnostics.Tracer.Log("DnsDomainName is null, NetBIOS name is '{0}' it will be converted.", domainTrusts.NetbiosDomainName);
									}
									fqDomainName = ConvertNetBiosToFqdnDomainName(domainTrusts.NetbiosDomainName);
									if (Diagnostics.Tracer.Enabled)
									{
										Diagnostics.Tracer.Log("DnsDomainName is '{0}'", fqDomainName);
									}
								}

								string ldapPath = "LDAP://DC=" + fqDomainName.Replace(".", ",DC=");
								Domains.Add(new Domain(ldapPath, domainTrusts.DnsDomainName));
							}
							catch (Exception ex)
							{
								if (Diagnostics.Tracer.Enabled)
								{
									Diagnostics.Tracer.Log("Could not enumerate domain {0}, this is most likely a NT 4 domain. Exception is '{1}'", cntr, ex.Message);
								}
							}
							finally
							{
								// Move the pointer
								trustPointer = new IntPtr(trustPointer.ToInt64() + MarshalDomainTrusts);
							}
						}
					}
					finally
					{
						if (buffer != IntPtr.Zero)
						{
							// The buffer belongs to netapi32 and must be released with
							// NetApiBufferFree, not Marshal.FreeHGlobal.
							NetApiBufferFree(buffer);
						}
					}
				}
				catch (Exception ex)
				{
					Diagnostics.Logger.LogExceptionToEventLog(ex);
					Diagnostics.Tracer.LogExit("Rethrowing exception");
					throw;
				}
			}
			Diagnostics.Tracer.LogExit();
			return Domains;
		}

		public static Domain GetCurrentUsersDomain()
		{
			string domainName;
			int size = 255; // nSize If function is success, on return this value indicate the number of byte actually copied
			StringBuilder sb = new StringBuilder(size);
			if (GetUserNameEx(ExtendedNameFormat.NameDnsDomain, sb, ref size) == 0)
			{
				// For this one error code the call is retried once with the size the first call
				// wrote back; any other failure throws at once.
				if (Marshal.GetLastWin32Error() == 234)
				{
					if (GetUserNameEx(ExtendedNameFormat.NameDnsDomain, sb, ref size) == 0)
						throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				else
					throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			domainName = sb.ToString();

			//at this point we want to strip the username part out of the domain.
			int backslashPos = domainName.IndexOf('\\');
			if (backslashPos == -1)
			{
				// A result without a backslash carries no domain part, so no path can be built.
				throw new Exception("No Domain could be found for the current user, the User Name string is '" + domainName + "'.");
			}
			domainName = domainName.Substring(0, backslashPos);
			string path = DomainDnsNameToLdapPath(domainName);
			Diagnostics.Tracer.Log("Path to user's domain is " + path);
			return new Domain(path, domainName);
		}

		/// <summary>
		/// Converts a DNS domain name like "abc.xyz.local" to "DC=abc,DC=xyz,DC=local"
		/// </summary>
		/// <param name="domainName"></param>
		/// <returns></returns>
		public static string DomainDnsNameToLdapPath(string domainName)
		{
			string[] domainParts = domainName.Split(".".ToCharArray());
			StringBuilder ldapPath = new StringBuilder("LDAP://");
			foreach (var item in domainParts)
			{
				ldapPath.AppendFormat("DC={0},", item);
			}
			ldapPath.Remove(ldapPath.Length - 1, 1);
			return ldapPath.ToString();
		}

		public static string GetLocalDomainName()
		{
			// Returns the Name of the current user's domain, which is the DNS domain prefix taken
			// from GetUserNameEx.
			return GetCurrentUsersDomain().Name;
		}

		/// <summary>
		/// Same retry pattern as GetCurrentUsersDomain, but the computer's DNS domain comes back
		/// with no user part, so it is used as-is.
		/// </summary>
		public static Domain GetCurrentComputersDomain()
		{
			string domainName;
			int size = 255; // nSize If function is success, on return this value indicate the number of byte actually copied
			StringBuilder sb = new StringBuilder(size);
			if (GetComputerNameEx(ComputerNameFormats.ComputerNameDnsDomain, sb, ref size) == 0)
			{
				if (Marshal.GetLastWin32Error() == 234)
				{
					if (GetComputerNameEx(ComputerNameFormats.ComputerNameDnsDomain, sb, ref size) == 0)
						throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				else
					throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			domainName = sb.ToString();
			string path = DomainDnsNameToLdapPath(domainName);
			Diagnostics.Tracer.Log("Path to computer's domain is " + path);
			return new Domain(path, domainName);
		}

		/// <summary>
		/// Trace: "CORP" becomes "CORP\\" in SAM-compatible form, translates to canonical
		/// "corp.local/", and the trailing slash is cut to give "corp.local".
		/// </summary>
		private static string ConvertNetBiosToFqdnDomainName(string netBiosName)
		{
			Diagnostics.Tracer.LogEntrance();
			if (Diagnostics.Tracer.Enabled)
			{
				Diagnostics.Tracer.Log("Converting domain name '{0}'.", netBiosName);
			}
			string fqdn  = NameTranslate.Translate(netBiosName + "\\", NameFormat.NameSamCompatible, NameFormat.NameCanonical);
			if (Diagnostics.Tracer.Enabled)
			{
				Diagnostics.Tracer.Log("DNS style name is '{0}'.", fqdn);
			}
			if (fqdn.EndsWith("/"))
			{
				fqdn = fqdn.Substring(0, fqdn.Length - 1); // strip trailing '/'
				if (Diagnostics.Tracer.Enabled)
				{
					Diagnostics.Tracer.Log("Trailing slash removed, domain name is now '{0}'.", fqdn);
				}
			}
			Diagnostics.Tracer.LogExit();
			return fqdn;
		}

		/// <summary>
		/// Escapes the characters that have meaning in an LDAP filter value, character by
		/// character. For example, "a*(b)" becomes "a\2a\28b\29". A backslash is emitted as "\5c"
		/// before anything else can be added, so escapes are never doubled.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			StringBuilder escaped = new StringBuilder(value.Length);
			foreach (char character in value)
			{
				switch (character)
				{
					case '\\':
						escaped.Append("\\5c");
						break;
					case '*':
						escaped.Append("\\2a");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(character);
						break;
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// Counts matching users by paging through every result. PageSize turns on paged search so
		/// more entries come back than a single page allows, and PropertyNamesOnly with only "cn"
		/// keeps each result small.
		/// </summary>
		public int GetNumberOfEnabledUsers()
		{
			Diagnostics.Tracer.LogEntrance();;
			DirectoryEntry root = new DirectoryEntry(LDAPPath);
			DirectorySearcher ds = new DirectorySearcher();
			ds.PageSize = 2000;
			ds.SearchRoot = root;
			ds.SearchScope = SearchScope.Subtree;
			ds.CacheResults = false;
			ds.PropertiesToLoad.Clear();
			ds.PropertiesToLoad.Add("cn");
			ds.PropertyNamesOnly = true;
			// The OID is the bitwise-AND matching rule on userAccountControl: entries with bit 2
			// set are excluded and bit 512 must be set.
			ds.Filter = "(&(objectCategory=user)(samAccountName=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(userAccountControl:1.2.840.113556.1.4.803:=512))";
			SearchResultCollection resultColl = ds.FindAll();
			int retVal = resultColl.Count;
			Diagnostics.Tracer.Log("Search finished, number of users found is '{0}'.", retVal.ToString());
			// The result collection and searcher are disposed by hand here; if FindAll throws,
			// neither is disposed.
			resultColl.Dispose();
			ds.Dispose();
			Diagnostics.Tracer.LogExit();;
			return retVal;
		}

		public string[] GetDCPaths()
		{
			string newPath = LDAPPath.Insert(7, Name + "/");
			DirectoryEntry deComputer = new DirectoryEntry(newPath);
			DirectorySearcher ds = new DirectorySearcher(deComputer);
			List<string> dcObjList = new List<string>();
			// Selects computer objects whose userAccountControl has bit 8192 set, using the
			// bitwise-AND matching rule.
			ds.Filter = "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
			ds.PageSize = 2000;
			ds.SearchScope = SearchScope.Subtree;
			ds.PropertiesToLoad.Add("dNSHostName");
			using (SearchResultCollection results = ds.FindAll())
			foreach (SearchResult sr in results)
			{
				// Entries without dNSHostName are traced and left out, so the array can be shorter
				// than the number of search hits.
				if (ADUtils.ADPropertyExists(sr, "dNSHostName"))
				{
					string fqdn = sr.Properties["dNSHostName"][0].ToString();
					dcObjList.Add(fqdn);
				}
				else
				{
					if (Diagnostics.Tracer.Enabled)
					{
						Diagnostics.Tracer.Log("No FQDN found for DC " + sr.Path);
					}
				}
			}
			string[] dcArray = new string[dcObjList.Count];
			int intCounter = 0;
			foreach (string item in dcObjList)
			{
				dcArray[intCounter] = item;
				intCounter++;
			}
			return dcArray;
		}

		public override string ToString() {
			return Name;
		}

		/// <summary>
		/// Prefix search for computers. It returns null, not an empty array, when nothing matches.
		/// </summary>
		public AdObjectName[] GetComputerNamesFromFQDN(string fqdn)
		{
			var container = new DirectoryEntry(LDAPPath);
			DirectorySearcher ds = new DirectorySearcher(container);
			ds.PropertiesToLoad.Add("Name");
			ds.PropertiesToLoad.Add("sAMAccountName");
			ds.PageSize = 2000;
			// Wildcards from the caller are removed, so the only wildcard is the trailing one the
			// filter adds.
			fqdn = fqdn.Replace("*", "").Trim();
			string compare = fqdn;
			// Only the host label before the first dot is matched. A dot at index 0 keeps the
			// whole string because the test is dot > 0.
			int dot = compare.IndexOf(".");
			if (dot > 0)
			{
				compare = compare.Substring(0, dot);
			}
			string compare2 = compare;
			// Example: "web01.corp.local" gives compare "web01" and compare2 "web01$", so the
			// filter matches name=web01* or sAMAccountName=web01$*.
			if ((compare.Length > 0) && (compare.Substring(compare.Length - 1, 1) != "$"))
			{
				compare2 = compare2 + "$";
			}
			ds.Filter = "(&(objectCategory=computer)(|(name=" + EscapeLdapFilterValue(compare) + "*)(sAMAccountName=" + EscapeLdapFilterValue(compare2) + "*)))";
			using (SearchResultCollection results = ds.FindAll())
			if (results.Count > 0)
			{
				AdObjectName[] objectList = new AdObjectName[results.Count];
				// dot is reused here as the write index into objectList.
				dot = 0;
				foreach (SearchResult item in results)
				{
					fqdn = "";
					if (ADUtils.ADPropertyExists(item, "Name"))
					{
						// Name is preferred over sAMAccountName; if neither is present the entry
						// is still added with an empty name.
						fqdn = item.Properties["Name"][0].ToString();
					}
					else if (ADUtils.ADPropertyExists(item, "sAMAccountName"))
					{
						fqdn = item.Properties["sAMAccountName"][0].ToString();
					}
					AdObjectName newObj = new AdObjectName(fqdn, item.Path, this);
					objectList[dot] = newObj;
					dot++;
				}
				return objectList;
			}
			return null;
		}

		/// <summary>
		/// Prefix search over name, sAMAccountName and displayName for objects with
		/// userAccountControl bit 512 set. It returns null when nothing matches.
		/// </summary>
		public AdObjectName[] GetUsersFromName(string name)
		{
			var container = new DirectoryEntry(LDAPPath);
			DirectorySearcher ds = new DirectorySearcher(container);
			ds.PropertiesToLoad.Add("name");
			ds.PropertiesToLoad.Add("sAMAccountName");
			ds.PropertiesToLoad.Add("displayName");
			ds.PageSize = 2000;
			name = name.Replace("*", "").Trim();
			string escapedName = EscapeLdapFilterValue(name);
			ds.Filter = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512)(|(name=" + escapedName + "*)(sAMAccountName=" + escapedName + "*)(displayName=" + escapedName + "*)))";
			using (SearchResultCollection results = ds.FindAll())
			if (results.Count > 0)
			{
				AdObjectName[] objectList = new AdObjectName[results.Count];
				int instance = 0;
				foreach (SearchResult item in results)
				{
					name = "";
					// sAMAccountName is preferred over the display name; with neither present the
					// entry still gets an empty name.
					if (ADUtils.ADPropertyExists(item, "sAMAccountName"))
					{
						name = item.Properties["sAMAccountName"][0].ToString();
					}
					else if (ADUtils.ADPropertyExists(item, "DisplayName"))
					{
						name = item.Properties["DisplayName"][0].ToString();
					}
					AdObjectName newObj = new AdObjectName(name, item.Path, this);
					objectList[instance] = newObj;
					instance++;
				}
				return objectList;
			}
			return null;
		}

		/// <summary>
		/// Exact-match counterpart of GetComputerNamesFromFQDN: no trailing wildcard, and only the
		/// first hit from FindOne is used.
		/// </summary>
		public AdObjectName GetComputerNameFromFQDN(string fqdn)
		{
			Diagnostics.Tracer.LogEntrance("Computer: " + fqdn);
			var container = new DirectoryEntry(LDAPPath);
			DirectorySearcher ds = new DirectorySearcher(container);
			ds.PropertiesToLoad.Add("Name");
			ds.PropertiesToLoad.Add("sAMAccountName");
			ds.PropertiesToLoad.Add("dNSHostName");
			string compare = fqdn;
			int dot = compare.IndexOf(".");
			if (dot > 0)
			{
				compare = compare.Substring(0, dot);
			}
			string compare2 = compare;
			// The "$" suffix is appended only for the sAMAccountName test, since computer account
			// names end in "$" while name does not.
			if (compare.Substring(compare.Length - 1, 1) != "$")
			{
				compare2 = compare2 + "$";
			}
			ds.Filter = "(&(objectCategory=computer)(|(name=" + EscapeLdapFilterValue(compare) + ")(sAMAccountName=" + EscapeLdapFilterValue(compare2) + ")))";
			SearchResult result = ds.FindOne();
			string dnsHostname = "";
			if (result != null)
			{
				try
				{
					// A missing dNSHostName throws here and is swallowed, leaving dnsHostname as
					// "".
					dnsHostname = result.Properties["dNSHostName"][0].ToString();
				}
				catch
				{ }
				// The AdObjectName keeps the caller's fqdn argument, not the name stored in the
				// directory.
				AdObjectName obj = new AdObjectName(fqdn, result.Path, this, dnsHostname);
				Diagnostics.Tracer.LogExit("Found: " + fqdn);
				return obj;
			}
			Diagnostics.Tracer.LogExit("Not found: " + fqdn);
			return null;
		}

		/// <summary>
		/// Exact match on name, sAMAccountName or displayName among objects with userAccountControl
		/// bit 512 set. Only the first hit is returned, or null.
		/// </summary>
		public AdObjectName GetUserNameFromName(string name)
		{
			Diagnostics.Tracer.LogEntrance("User: " + name);
			var container = new DirectoryEntry(LDAPPath);
			DirectorySearcher ds = new DirectorySearcher(container);
			ds.PropertiesToLoad.Add("name");
			ds.PropertiesToLoad.Add("sAMAccountName");
			ds.PropertiesToLoad.Add("displayName");
			string compare = name;
			// The whole name, dots included, is the match value.
			compare = EscapeLdapFilterValue(compare);
			ds.Filter = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512)(|(name=" + compare + ")(sAMAccountName=" + compare + ")(displayName=" + compare + ")))";
			SearchResult result = ds.FindOne();
			if (result != null)
			{
				// name is overwritten with the directory's sAMAccountName or display name, so the
				// exit trace logs the found name rather than the input.
				name = "";
				if (ADUtils.ADPropertyExists(result, "sAMAccountName"))
				{
					name = result.Properties["sAMAccountName"][0].ToString();
				}
				else if (ADUtils.ADPropertyExists(result, "DisplayName"))
				{
					name = result.Properties["DisplayName"][0].ToString();
				}
				AdObjectName obj = new AdObjectName(name, result.Path, this);
				Diagnostics.Tracer.LogExit("Found: " + name);
				return obj;
			}
			Diagnostics.Tracer.LogExit("Not found: " + name);
			return null;
		}
		#endregion methods
	}
}
