using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Globalization;
using System.Reflection;
using Dalnovik.Identity;
using Dalnovik.Diagnostics;

namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// Class to manage the service connection points in Active Directory.
	/// </summary>
	public class ServiceConnectionPoint
	{
		/// <summary>
		/// Shared by the Find and Add calls in this class and exposed through ScpSchemaClassName,
		/// so it must stay the schema class name of the entry.
		/// </summary>
		private const string	ClassName			= "serviceConnectionPoint";
		private readonly DirectoryEntry _scpDirEntry;

		private DateTime		_createdTime;
		private string			_dnsName;
		private int				_flags;
		private string[]		_keywords;
		private string			_name;
		private string			_proxyAddress;
		private string[]		_serviceBindingInformation;
		private string			_url;

		/// <summary>
		/// Type of update operation that will be sent
		/// </summary>
		private enum UpdateOperation
		{
			/// <summary>
			/// Add specified keywords and service bindings
			/// </summary>
			Add				= 0,
			
			/// <summary>
			/// Remove specified keywords and service bindings
			/// </summary>
			Remove			= 1,
			
			/// <summary>
			/// Remove old attributes and add new specified attributes
			/// </summary>
			Update			= 2
		}

		#region Win32 library import definition
		/// <summary>
		/// This method returns the site name for the site 
		/// in which the specified computer exists.
		/// </summary>
		/// <param name="computer">
		/// The DNS or NetBIOS name of the remote server on which 
		/// the function is to execute. 
		/// </param>
		/// <param name="buffer">
		/// A buffer that receives a pointer to a null-terminated unicode string containing the site name. 
		/// You must free the returned buffer by passing it to NetApiBufferFree.
		/// </param>
		/// <returns>
		/// If the operation succeeds, the return value is zero. 
		/// If the operation fails, the return value may be one of the following error codes. 
		/// </returns>
		/// <remarks>
		/// ERROR_SUCCESS. The operation was successful.
		/// ERROR_BAD_NETPATH. The network path that was specified by the computer parameter could not be found.
		/// ERROR_INVALID_COMPUTER. The computer name is not valid.
		/// ERROR_INVALID_NAME. The name could not be found.
		/// ERROR_INVALID_PARAMETER. A specified parameter is not valid.
		/// ERROR_INVALID_FUNCTION. The function requested is not valid.
		/// ERROR_NO_SUCH_DOMAIN. A domain controller for the specified domain could not be contacted.
		/// ERROR_NOT_SUPPORTED. The operation requested is not supported on the platform.
		/// ERROR_NETWORK_UNREACHABLE. The network cannot be reached.
		/// ERROR_NO_NETWORK. No network is available.
		/// ERROR_INVALID_NAME. The name could not be found.
		/// ERROR_NO_SITENAME. The computer is not in any site. 
		/// </remarks>
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
		private static extern int DsGetSiteName(
			string computer,
			out IntPtr buffer
			);

		/// <summary>
		/// The NetApiBufferFree function frees the memory that the NetApiBufferAllocate function allocates.
		/// Additionally, NetApiBufferFree frees the memory that other network management functions use to return information.
		/// </summary>
		/// <param name="buffer">
		/// Pointer to the buffer to be freed. This must be a pointer returned by a previous call to the NetApiBufferAllocate function, or NULL. 
		/// </param>
		/// <returns>
		/// If the function succeeds, the return value is NERR_Success.
		/// If the function fails, the return value may be one of the following error codes. 
		/// </returns>
		[DllImport("netapi32.dll")]
		private static extern int NetApiBufferFree(IntPtr buffer);

		#endregion

		/// <summary>
		/// Delete SCP
		/// </summary>
		/// <param name="scp"></param>
		public static void Delete(ServiceConnectionPoint scp)
		{
			// DeleteTree removes the entry together with any child objects under it.
			scp._scpDirEntry.DeleteTree();
		}

		/// <summary>
		/// Get SCP from the specified computer
		/// </summary>
		/// <param name="serverName"></param>
		/// <param name="scpName"></param>
		/// <returns></returns>
		public static ServiceConnectionPoint GetByServerName(string serverName, string scpName)
		{
			Tracer.LogEntrance(serverName, scpName);
			
			ComputerIdentity serverIdentity = new ComputerIdentity(serverName);

			ServiceConnectionPoint scp = null;
			// Any failure while building the entry is logged, and the method returns null instead
			// of throwing, so callers must check for null.
			try
			{
				// For example, scpName "Svc" with a server DN "CN=SRV1,OU=Servers,DC=ex,DC=local"
				// gives "cn=Svc,CN=SRV1,OU=Servers,DC=ex,DC=local".
				string ldapPath = string.Format(CultureInfo.InvariantCulture, "cn={0},{1}", scpName, serverIdentity.DistinguishedName);
				if (Tracer.Enabled) { Tracer.Log("Directory entry path: " + ldapPath); }
				DirectoryEntry serverDirEntry = new DirectoryEntry("LDAP://" + ldapPath);

				scp = new ServiceConnectionPoint(serverDirEntry);
			}
			catch (Exception exception)
			{
				Tracer.Log("The SCP for the server '{0}' not available ({1})", serverName, exception.Message);
			}

			Tracer.LogExit(scp);

			return scp;
		}

		/// <summary>
		/// Create Service connection point for a service
		/// </summary>
		public ServiceConnectionPoint(string name)
		{
			Tracer.LogEntrance(name);

			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			_name = name;

			DirectoryEntry directoryEntry = new DirectoryEntry(ComputerIdentity.FromLocal().LdapPath.Value);
			// Find throws when no child of that name and class exists, which leaves _scpDirEntry
			// null so the entry is created below. If Find succeeds but Load then throws,
			// _scpDirEntry is already set, so nothing is created and the fields stay partly
			// loaded.
			try
			{
				_scpDirEntry = directoryEntry.Children.Find("cn=" + name, ClassName);
				Load();

				if (Tracer.Enabled) { Tracer.Log("Existing SCP found"); }
			}
			catch
			{}

			if (_scpDirEntry == null)
			{
				// DnsName is upper-cased from this field inside Save, so it must hold the
				// computer's host name before Save runs.
				_dnsName = (string)directoryEntry.Properties["dNSHostName"].Value;
				if (Tracer.Enabled) { Tracer.Log("No existing SCP found, it will now be created."); }
				// The new child is committed first so that Save clears and re-adds attributes on
				// an entry that already exists in the directory.
				_scpDirEntry = directoryEntry.Children.Add("cn=" + name, ClassName);
				_scpDirEntry.CommitChanges();

				Save();
				if (Tracer.Enabled) { Tracer.Log("New object saved"); }
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Create Service connection point for a service
		/// </summary>
		public ServiceConnectionPoint(string name, string[] serviceBindingInformation)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			Tracer.LogEntrance(name);
			
			_name = name;
			// Set before the lookup: Load replaces this only when the existing entry holds binding
			// values, so otherwise the passed-in array is kept and written by Save.
			_serviceBindingInformation = serviceBindingInformation;

			DirectoryEntry directoryEntry = new DirectoryEntry(ComputerIdentity.FromLocal().LdapPath.Value);
			try
			{
				_scpDirEntry = directoryEntry.Children.Find("cn=" + name, ClassName);
				Load();

				if (Tracer.Enabled) { Tracer.Log("Existing SCP found"); }
			}
			catch
			{}

			if (_scpDirEntry == null)
			{	
				_dnsName = (string)directoryEntry.Properties["dNSHostName"].Value;
				if (Tracer.Enabled) { Tracer.Log("No existing SCP found, it will now be created."); }
				_scpDirEntry = directoryEntry.Children.Add("cn=" + name, ClassName);
				_scpDirEntry.CommitChanges();

				//Applies the settings to the active directory at this time
				Save();
				if (Tracer.Enabled) { Tracer.Log("New object saved"); }
			}

			Tracer.LogExit();
		}
		/// <summary>
		/// Parameterized constructor which supports keywords
		/// </summary>
		/// <param name="name">Service/Protocol name.
		/// Ex: MyWebSvcProtocol. This is a mandatory value and cannot be empty</param>
		/// <param name="keywords">Keyword identifying service/protocol.
		/// Ex: Integration product</param>
		/// <param name="serviceBindingInformation">Service/Protocol details bound to service connection point.
		/// Ex: Availabe end points with bindings for integration service</param>
		public ServiceConnectionPoint(string name, string[] keywords, string[] serviceBindingInformation)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Mandatory value missing in argument", name);
			}
			_name = name;

			// The arrays are copied, so later changes to the caller's arrays do not affect this
			// object. Empty or null arrays leave the fields null.
			if (keywords != null && keywords.Length > 0)
			{
				_keywords = new string[keywords.Length];
				keywords.CopyTo(_keywords, 0);
			}
		
			// This constructor never touches the directory. _scpDirEntry is readonly and stays
			// null, so Save always throws ArgumentException for such an instance.
			if (serviceBindingInformation != null && serviceBindingInformation.Length > 0)
			{
				_serviceBindingInformation = new string[serviceBindingInformation.Length];
				serviceBindingInformation.CopyTo(_serviceBindingInformation, 0);
			}
		}

		/// <summary>
		/// Constructor which takes a DirectoryEntry argument instead scnp name
		/// </summary>
		/// <param name="scpDirEntry">SCP directory entry</param>
		public ServiceConnectionPoint(DirectoryEntry scpDirEntry)
		{
			_scpDirEntry = scpDirEntry;
			// Load throws for entries without a serviceDNSName or whenCreated value. Find relies
			// on this and skips those search results.
			Load();
		}

		/// <summary>
		/// Save SCP changes to AD
		/// </summary>
		public void Save()
		{
			Tracer.LogEntrance();

			if (_scpDirEntry == null)
			{
				throw new ArgumentException();
			}

			// This ends up true on every call because the DNS name block sets it unconditionally,
			// so the final commit always runs.
			bool needToUpdate = false;

			// Dns name
			_scpDirEntry.Properties["serviceDNSName"].Clear();
			// Each attribute is cleared and committed before the new value is queued, so the
			// stored old values are gone before the final commit adds the new ones.
			_scpDirEntry.CommitChanges();
			// DnsName throws if _dnsName is null.
			_scpDirEntry.Properties["serviceDNSName"].Add(DnsName);
			if (Tracer.Enabled) { Tracer.Log("Dns name '{0}'", this.DnsName); }
			needToUpdate = true;
            
			// Dns name type
			_scpDirEntry.Properties["serviceDNSNameType"].Clear();
			_scpDirEntry.CommitChanges();
			_scpDirEntry.Properties["serviceDNSNameType"].Add("A");
			needToUpdate = true;

			// Flags
			_scpDirEntry.Properties["flags"].Clear();
			_scpDirEntry.CommitChanges();
			_scpDirEntry.Properties["flags"].Add(_flags);
			if (Tracer.Enabled) { Tracer.Log("Flags '{0}'", _flags.ToString()); }

			// Keywords
			if (_scpDirEntry.Properties["keywords"].Value != null)
			{
				_scpDirEntry.Properties["keywords"].Clear();
				_scpDirEntry.CommitChanges();
			}
			
			if (Keywords != null)
			{
				for (int i = 0; i < Keywords.Length; i++)
				{
					needToUpdate = true;
					_scpDirEntry.Properties["keywords"].Add(Keywords[i]);
					if (Tracer.Enabled) { Tracer.Log("Keyword '{0}' added", Keywords[i]); }
				}
			}

			// Service Binding Information
			if (_scpDirEntry.Properties["serviceBindingInformation"].Value != null)
			{
				_scpDirEntry.Properties["serviceBindingInformation"].Clear();
				_scpDirEntry.CommitChanges();
			}

			if (ServiceBindingInformation != null)
			{
				for (int i = 0; i < ServiceBindingInformation.Length; i++)
				{
					_scpDirEntry.Properties["serviceBindingInformation"].Add(ServiceBindingInformation[i]);
					if (Tracer.Enabled) { Tracer.Log("Service Binding information '{0}' added", ServiceBindingInformation[i]); }
					needToUpdate = true;
				}
			}

			// Proxy address
			if (_scpDirEntry.Properties["proxyAddresses"].Value != null)
			{
				_scpDirEntry.Properties["proxyAddresses"].Clear();
				_scpDirEntry.CommitChanges();
			}

			// A null or empty proxy address leaves the attribute cleared, not unchanged.
			if (!string.IsNullOrEmpty(_proxyAddress))
			{
				_scpDirEntry.Properties["proxyAddresses"].Add(_proxyAddress);
				if (Tracer.Enabled) { Tracer.Log("Proxy address '{0}' added", _proxyAddress); }
				needToUpdate = true;
			}

			// Url
			if (_scpDirEntry.Properties["url"].Value != null)
			{
				_scpDirEntry.Properties["url"].Clear();
				_scpDirEntry.CommitChanges();
			}

			if (!string.IsNullOrEmpty(_url))
			{
				_scpDirEntry.Properties["url"].Add(_url);
				if (Tracer.Enabled) { Tracer.Log("URL '{0}' added", _url); }
				needToUpdate = true;
			}
			
			// Commit updated changes to active directory
			if (needToUpdate)
			{
				_scpDirEntry.CommitChanges();
			}
			// The binding is closed at the end of every Save.
			_scpDirEntry.Close();
			Tracer.LogExit();
		}

		/// <summary>
		/// Gets the site name (ex: Default-First-Site-Name)
		/// </summary>
		/// <returns>site name</returns>
		public string GetSiteName()
		{
			Tracer.LogEntrance();

			string siteName = "";
			IntPtr ptr;

			// A null _dnsName passes a null computer name to DsGetSiteName.
			int result = DsGetSiteName(_dnsName, out ptr);

			// The native buffer is only freed on success. Any nonzero result gives an empty
			// string, and the code is only logged.
			if (result == 0)
			{
				siteName = Marshal.PtrToStringUni(ptr);
				NetApiBufferFree(ptr);
				if (Tracer.Enabled) { Tracer.Log("Local site name is '{0}'.", siteName); }
			}
			else
			{
				if (Tracer.Enabled) { Tracer.Log("Error code from DsGetSiteName is '{0}'.", result.ToString()); }
			}

			Tracer.LogExit();

			return siteName;
		}

		public override int GetHashCode()
		{
			// The hash is built from the concatenated strings, so order matters. For example, Name
			// "Svc", keywords {"a","b"} and bindings {"x"} hash the string "Svcabx", the same as
			// keywords {"ab"}.
			string strHash = Name;

			if (_keywords != null && _keywords.Length > 0)
				foreach (string strKeyword in _keywords)
					strHash += strKeyword;

			if (_serviceBindingInformation != null && _serviceBindingInformation.Length > 0)
				foreach (string strBinding in _serviceBindingInformation)
					strHash += strBinding;

			return strHash.GetHashCode();
		}

		/// <summary>
		/// Gets name for service connection point
		/// </summary>
		public string					Name							{ get { return _name; } }

		/// <summary>
		/// Gets or Sets Keywords for given service connection point
		/// </summary>
		public string []				Keywords						{ get { return _keywords; } set { _keywords = value; } }

		/// <summary>
		/// Gets or Sets Service/protocol endpoints and bindings
		/// </summary>
		public string []				ServiceBindingInformation		{ get { return _serviceBindingInformation; } set { _serviceBindingInformation = value; } }

		/// <summary>
		/// Gets Service/protocol host name
		/// </summary>
		public string					DnsName							{ get { return _dnsName.ToUpper(); } }

		/// <summary>
		/// Gets date-time
		/// </summary>
		public DateTime					CreatedTime						{ get { return _createdTime; } }
		
		/// <summary>
		/// Gets or Sets e-mail address associated with integration service
		/// </summary>
		public string					ProxyAddress					{ get { return _proxyAddress; } set { _proxyAddress = value; } }

		/// <summary>
		/// Gets or Sets bitmap flags
		/// </summary>
		public int						Flags							{ get { return _flags; } set { _flags = value; } }

		/// <summary>
		/// Gets or Sets URL which provides details that describe one or more network locations of the service represented by this SCP
		/// </summary>
		public string					Url								{ get { return _url; } set { _url = value; } }

		#region Static section

		public static string ScpSchemaClassName
		{
			get
			{
				return ClassName;
			}
		}

		/// <summary>
		/// Registers Service-connection-point for given service.
		/// </summary>
		/// <param name="name">Service name/Product name</param>
		/// <param name="keywords">Keywords to identify the service</param>
		/// <param name="serviceBindingInformation">Service details</param>
		/// <returns>SCP Object Guid</returns>
		public static string RegisterService(string name, string[] keywords, string[] serviceBindingInformation)
		{
			// Non-COM exceptions pass through unchanged. A COMException is rethrown as a plain
			// Exception whose message carries the hex error code.
			Tracer.LogEntrance();

			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Mandatory value missing in argument", name);
			}

			try
			{
				DirectoryEntry serverDirEntry = new DirectoryEntry(ComputerIdentity.FromLocal().LdapPath.Value);

				if (Tracer.Enabled) { Tracer.Log("Created a new LDAP object with path '{0}'", serverDirEntry.Path); }

				// Look for existing SCP
				DirectoryEntry scpDirEntry = null;
				try
				{
					scpDirEntry = serverDirEntry.Children.Find("cn=" + name, ClassName);
				}
				catch
				{}

				// Create new SCP, if not existing
				if (scpDirEntry == null)
				{
					if (Tracer.Enabled) { Tracer.Log("No existing object found, it will be created."); }
					scpDirEntry = serverDirEntry.Children.Add("cn=" + name, ClassName);
					scpDirEntry.CommitChanges();

					if (Tracer.Enabled) { Tracer.Log("New object saved"); }
				}

				// Update SCP
				UpdateDirectoryEntry(scpDirEntry, keywords, serviceBindingInformation, UpdateOperation.Update);
				Tracer.LogExit();
				// NativeGuid is the value that the Guid overloads of RegisterService and
				// UnregisterService take back.
				return scpDirEntry.NativeGuid;
			}
			catch (COMException exception)
			{
				throw new Exception(MessageFromCOMException(exception));
			}
		}

		/// <summary>
		/// Updates Service-connection-point with given guid for Service.
		/// </summary>
		/// <param name="guid">ScpGuid</param>
		/// <param name="keywords">Keywords to identify the service</param>
		/// <param name="serviceBindingInformation">Service details</param>
		public static void RegisterService(Guid guid, string[] keywords, string[] serviceBindingInformation)
		{
			try
			{
				string strLdapPath = string.Format("LDAP://<GUID={0}>", guid.ToString("N"));

				if (Tracer.Enabled) { Tracer.Log("GUID LDAP path is '{0}'", strLdapPath); }
				
				if (!DirectoryEntry.Exists(strLdapPath))
				{
					// This is a plain Exception, not a COMException, so it reaches the caller as
					// thrown.
					throw new Exception(string.Format(CultureInfo.InvariantCulture, "Service connection point object with guid {0} does not exist", guid.ToString("N")));
				}

				DirectoryEntry scpDirEntry = new DirectoryEntry(strLdapPath);
				if (Tracer.Enabled) { Tracer.Log("Directory entry created using GUID syntax."); }

				// The entry is reopened through its distinguished name. From here on, the update
				// and its Parent lookup of dNSHostName go through the DN path.
				strLdapPath = "LDAP://" + scpDirEntry.Properties["distinguishedName"].Value;
				if (Tracer.Enabled) { Tracer.Log("DN LDAP path is '{0}'", strLdapPath); }
				scpDirEntry = new DirectoryEntry(strLdapPath);
				if (Tracer.Enabled) { Tracer.Log("Directory entry created using DN syntax."); }

				UpdateDirectoryEntry(scpDirEntry, keywords, serviceBindingInformation, ServiceConnectionPoint.UpdateOperation.Update);
			}
			catch (COMException exception)
			{
				throw new Exception(MessageFromCOMException(exception));
			}
		}

		/// <summary>
		/// Unregister Service-connection-point for given service
		/// </summary>
		/// <param name="name">Service name/Product name</param>
		public static void UnregisterService(string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			// Remove existing SCP if any
			try
			{
				DirectoryEntry serverDirEntry = new DirectoryEntry(ComputerIdentity.FromLocal().LdapPath.Value);
				// Find throws when no such entry exists, and that COMException reaches the caller
				// as a plain Exception.
				DirectoryEntry scpDirEntry = serverDirEntry.Children.Find("cn=" + name, ClassName);

				// Remove SCP and any subnodes
				scpDirEntry.DeleteTree();
			}
			catch (COMException exception)
			{
				throw new Exception(MessageFromCOMException(exception));
			}
		}

		/// <summary>
		/// UnRegister Service-connection-point for given service
		/// </summary>
		/// <param name="name">Service name/Product name</param>
		/// <param name="keywords">Keywords to identify the service</param>
		/// <param name="serviceBindingInformation">Service details</param>
		public static void UnregisterService(string name, string[] keywords, string[] serviceBindingInformation)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Mandatory value missing in argument", name);
			}

			// Remove existing SCP if any
			try
			{
				DirectoryEntry serverDirEntry = new DirectoryEntry(ComputerIdentity.FromLocal().LdapPath.Value);
				DirectoryEntry scpDirEntry = serverDirEntry.Children.Find("cn=" + name, ClassName);

				//Unregister using GUID of SCP
				UnregisterService(new Guid(scpDirEntry.NativeGuid), keywords, serviceBindingInformation);
			}
			catch (COMException exception)
			{
				throw new Exception(MessageFromCOMException(exception));
			}
		}

		/// <summary>
		/// Unregister Service-connection point fro given service of type guid.
		/// </summary>
		/// <param name="guid">ScpGuid</param>
		/// <param name="keywords">Keywords to identify the service</param>
		/// <param name="serviceBindingInformation">Service details</param>
		public static void UnregisterService(Guid guid, string[] keywords, string[] serviceBindingInformation)
		{
			try
			{
				string strLdapPath = string.Format("LDAP://<GUID={0}>", guid.ToString("N"));

				if (!DirectoryEntry.Exists(strLdapPath))
				{
					throw new Exception(string.Format(CultureInfo.InvariantCulture, "Service connection point object with guid {0} does not exist", guid));
				}

				DirectoryEntry scpDirEntry = new DirectoryEntry(strLdapPath);
				strLdapPath = "LDAP://" + scpDirEntry.Properties["distinguishedName"].Value;
				scpDirEntry = new DirectoryEntry(strLdapPath);
				// Remove only takes out the given values. With both arrays null nothing is
				// removed, so the entry is deleted only if it already had no keywords and no
				// bindings.
				UpdateDirectoryEntry(scpDirEntry, keywords, serviceBindingInformation, ServiceConnectionPoint.UpdateOperation.Remove);
				if (scpDirEntry.Properties["keywords"].Count == 0 && scpDirEntry.Properties["serviceBindingInformation"].Count == 0)
				{
					scpDirEntry.DeleteTree();
				}
			}
			catch (COMException exception)
			{
				throw new Exception(MessageFromCOMException(exception));
			}
		}

		/// <summary>
		/// Finds service connection point based on name, keywords and serviceBinding information 
		/// </summary>
		/// <param name="name">Service Name</param>
		/// <param name="keywords">Keywords to uniquely identify service</param>
		/// <param name="serviceBindingInformation">Service details</param>
		/// <returns>Returns service connection point information</returns>
		public static ServiceConnectionPoint[] Find(string name, string[] keywords, string[] serviceBindingInformation)
		{
			Tracer.LogEntrance(name, keywords, serviceBindingInformation);
		
			// {-Search Properties-}
			string strName = "";
			string strKeFilter = "";
			string strBiFilter = "";

			// "GC:" searches the global catalog, so entries anywhere in the forest can match, not
			// only under the local computer.
			DirectorySearcher dirSearch = new DirectorySearcher("GC:");

			if (!string.IsNullOrEmpty(name))
				strName = "(cn=" + EscapeLdapFilterValue(name) + ")";
			
			if (keywords != null && keywords.Length > 0)
				foreach (string strKeyword in keywords)
					strKeFilter += "(keywords=" + EscapeLdapFilterValue(strKeyword) + ")";

			if (serviceBindingInformation != null && serviceBindingInformation.Length > 0)
				foreach (string strBinding in serviceBindingInformation)
					strBiFilter += "(serviceBindingInformation=" + EscapeLdapFilterValue(strBinding) + ")";

			// All terms are ANDed, so a match must hold every given keyword and binding. For
			// example, name "Svc" and keywords {"k1"} give
			// "(&(objectCategory=serviceConnectionPoint)(cn=Svc)(keywords=k1))". A null or empty
			// name adds no cn term.
			dirSearch.Filter = "(&(objectCategory=serviceConnectionPoint)" + strName + strKeFilter + strBiFilter + ")";

			if (Tracer.Enabled) { Tracer.Log("Search filter used to find SCP is '{0}'", dirSearch.Filter); }

			SearchResultCollection resultCollection = dirSearch.FindAll();

			// This never returns null or an empty array. No hits, or hits that all fail to load,
			// raise an Exception instead.
			if (resultCollection.Count > 0)
			{
				ArrayList scpList = new ArrayList();

				for (int i = 0; i < resultCollection.Count; i++)
				{
					try
					{
						scpList.Add(new ServiceConnectionPoint(resultCollection[i].GetDirectoryEntry()));
					}
					catch
					{
						// Ignore exception, go to next search result
					}
				}

				if (scpList.Count > 0)
				{
					ServiceConnectionPoint[] scpArray = (ServiceConnectionPoint[])scpList.ToArray(typeof(ServiceConnectionPoint));

					Tracer.LogExit(scpArray);
					return scpArray;
				}
				else
				{
					Exception exception = new Exception(string.Format(CultureInfo.InvariantCulture, "No computers with service {0} found", name));
					Tracer.LogExit(exception);
					throw exception;
				}
			}
			else
			{
				Exception exception = new Exception(string.Format(CultureInfo.InvariantCulture, "No computers with service {0} found", name));
				Tracer.LogExit(exception);
				throw exception;
			}
		}
		#endregion

		#region Private / Helper functions

		/// <summary>
		/// Special characters are replaced by a backslash and their two-digit hex code, one
		/// character at a time, so an inserted backslash is never escaped again. For example,
		/// "a*(b)" becomes "a\2a\28b\29". Null becomes an empty value.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (value == null)
			{
				return "";
			}

			StringBuilder builder = new StringBuilder();
			foreach (char character in value)
			{
				switch (character)
				{
					case '\\':
						builder.Append("\\5c");
						break;
					case '*':
						builder.Append("\\2a");
						break;
					case '(':
						builder.Append("\\28");
						break;
					case ')':
						builder.Append("\\29");
						break;
					case '\0':
						builder.Append("\\00");
						break;
					default:
						builder.Append(character);
						break;
				}
			}
			return builder.ToString();
		}

		private static void UpdateDirectoryEntry(DirectoryEntry scpDirEntry, string [] keywords, string [] serviceBindingInformation, UpdateOperation opType)
		{
			Tracer.LogEntrance(scpDirEntry, keywords, serviceBindingInformation, opType);

			if (Tracer.Enabled) { Tracer.Log("Path to the SCP of object is '{0}'.", scpDirEntry.Path); }

			if (keywords != null)
			{
				if (opType == UpdateOperation.Update)
				{
					// With an empty array the loop below commits nothing. The Clear is then
					// committed by the serviceDNSName commit further down.
					scpDirEntry.Properties["keywords"].Clear();
					for (int i = 0; i < keywords.Length; i++)
					{
						scpDirEntry.Properties["keywords"].Add(keywords[i]);
						scpDirEntry.CommitChanges();
					}
				}
				else
				{
					for (int i = 0; i < keywords.Length; i++)
					{
						// Add skips values already present and Remove skips absent ones. Each
						// change is committed on its own.
						if (opType == UpdateOperation.Add)
						{
							if (!scpDirEntry.Properties["keywords"].Contains(keywords[i]))
							{
								scpDirEntry.Properties["keywords"].Add(keywords[i]);
								scpDirEntry.CommitChanges();
							}
						}
						else if (scpDirEntry.Properties["keywords"].Contains(keywords[i]))
						{
							scpDirEntry.Properties["keywords"].Remove(keywords[i]);
							scpDirEntry.CommitChanges();
						}
					}
				}
			}

			if (serviceBindingInformation != null)
			{
				if (opType == UpdateOperation.Update)
				{
					scpDirEntry.Properties["serviceBindingInformation"].Clear();
					for (int i = 0; i < serviceBindingInformation.Length; i++)
					{
						scpDirEntry.Properties["serviceBindingInformation"].Add(serviceBindingInformation[i]);
						scpDirEntry.CommitChanges();
					}
				} 
				else
				{
					for(int i = 0; i < serviceBindingInformation.Length; i++)
					{
						if (opType == UpdateOperation.Add)
						{
							if (!scpDirEntry.Properties["serviceBindingInformation"].Contains(serviceBindingInformation[i]))
							{
								scpDirEntry.Properties["serviceBindingInformation"].Add(serviceBindingInformation[i]);
								scpDirEntry.CommitChanges();
							}
						}
						else if (scpDirEntry.Properties["serviceBindingInformation"].Contains(serviceBindingInformation[i]))
						{
							scpDirEntry.Properties["serviceBindingInformation"].Remove(serviceBindingInformation[i]);
							scpDirEntry.CommitChanges();
						}
					}
				}

			}

			// serviceDNSName is always reset from the parent's dNSHostName, so the parent must be
			// the computer object that carries that attribute.
			scpDirEntry.Properties["serviceDNSName"].Clear();
			scpDirEntry.CommitChanges();
			string host = (string)scpDirEntry.Parent.Properties["dNSHostName"].Value;

			if (Tracer.Enabled) { Tracer.Log("Host name for the server is'{0}'.", host); }

			scpDirEntry.Properties["serviceDNSName"].Add(host);
			scpDirEntry.Properties["serviceDNSNameType"].Clear();
			scpDirEntry.CommitChanges();
			scpDirEntry.Properties["serviceDNSNameType"].Add("A");
			scpDirEntry.CommitChanges();
			// The entry is closed before returning. Callers that read its properties afterwards
			// work with a closed entry.
			scpDirEntry.Close();
			Tracer.LogExit();
		}

		private static string MessageFromCOMException(COMException exception)
		{
			// X8 prints the HRESULT as eight hex digits. For example, message "Text.\r\n" with
			// ErrorCode -2147467259 becomes "Text. (80004005)" once the line breaks are stripped.
			string message = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", exception.Message, exception.ErrorCode.ToString("X8"));

			message = message.Replace("\n", "");
			message = message.Replace("\r", "");

			return message;
		}

		/// <summary>
		/// Copies Directory Entry data to current SCP object
		/// </summary>
		private void Load()
		{
			if (_scpDirEntry != null)
			{

				// DirectoryEntry.Name returns the relative name with its prefix, for example
				// "CN=Svc", not the bare name passed to the constructors.
				_name = _scpDirEntry.Name;

				// Keywords and bindings are only overwritten when the entry has values, so
				// otherwise earlier field values stay.
				if (_scpDirEntry.Properties["keywords"].Count > 0)
				{
					_keywords = new string[_scpDirEntry.Properties["keywords"].Count];
					_scpDirEntry.Properties["keywords"].CopyTo(_keywords, 0);
				}

				if (_scpDirEntry.Properties["serviceBindingInformation"].Count > 0)
				{
					_serviceBindingInformation = new string[_scpDirEntry.Properties["serviceBindingInformation"].Count];
					_scpDirEntry.Properties["serviceBindingInformation"].CopyTo(_serviceBindingInformation, 0);
				}

				// This throws when the entry has no serviceDNSName value, and the whenCreated cast
				// throws when that value is missing.
				_dnsName = (string)_scpDirEntry.Properties["serviceDNSName"][0];
				_createdTime = (DateTime)_scpDirEntry.Properties["whenCreated"].Value;

				if (_scpDirEntry.Properties["flags"].Value != null)
				{
					_flags = (int)_scpDirEntry.Properties["flags"].Value;
				}

				if (_scpDirEntry.Properties["proxyAddresses"].Value != null)
				{
					_proxyAddress = (string)_scpDirEntry.Properties["proxyAddresses"].Value;
				}

				if (_scpDirEntry.Properties["url"].Value != null)
				{
					_url = (string)_scpDirEntry.Properties["url"].Value;
				}
			}
		}

		#endregion
	}
}
