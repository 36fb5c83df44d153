using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Linq;

using Dalnovik.Diagnostics;

namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// Base for directory containers; subclasses supply RootDomain, which every returned object
	/// name is tagged with.
	/// </summary>
	public abstract class ActiveDirectoryContainerBase
	{
		private readonly string _className;
		private readonly string _ldapPath;
		private readonly string _name;
		private readonly ActiveDirectoryContainerBase _parent;

		protected ActiveDirectoryContainerBase(string ldapPath, string name, string className, ActiveDirectoryContainerBase parent)
		{
			_name = name;
			_ldapPath = ldapPath;
			_className = className;
			_parent = parent;
		}

		public ActiveDirectoryContainerBase Parent
		{
			get { return _parent; }
		}

		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Gets the ldap path.
		/// </summary>
		/// <value>The ldap path.</value>
		public string LdapPath
		{
			get { return _ldapPath; }
		}


		/// <summary>
		/// Gets the class name.
		/// </summary>
		/// <value>The class name.</value>
		public string ClassName
		{
			get { return _className; }
		}

		/// <summary>
		/// Returns the root domain of the current container.
		/// </summary>
		public abstract Domain RootDomain { get; }

		/// <summary>
		/// Gets a collection of the security groups in the container.
		/// </summary>
		/// <returns>A list of security groups (names) defined in the container.</returns>
		public List<ActiveDirectoryObjectName> GetSecurityGroups()
		{
			Tracer.LogEntrance();
			var groupNames = new List<ActiveDirectoryObjectName>();
			try
			{
				using (var myDe = new DirectoryEntry(LdapPath))
				{
					using (var mySearcher = new DirectorySearcher(myDe, "(objectCategory=group)", new[] { "Name", "Path" }, SearchScope.OneLevel))
					{

						mySearcher.PageSize = 1000;
						using (var results = mySearcher.FindAll())
						foreach (SearchResult result in results)
						{
							var name = "";
							// A group with no Name value is kept with an empty name rather than
							// skipped.
							if (PropertyExists(result, "Name")) name = result.Properties["Name"][0].ToString();
							var adObject = new ActiveDirectoryObjectName(name, result.Path, RootDomain);
							groupNames.Add(adObject);
						}
					}
				}

			}
			catch
			{
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
			Tracer.LogExit();
			return groupNames;
		}

		/// <summary>
		/// Gets a collection of the <see cref="OU"/> in the container.
		/// </summary>
		/// <returns>
		/// A list of <see cref="OU"/> defined in the container.
		/// </returns>
		public List<OU> GetOUs()
		{
			Tracer.LogEntrance();
			var ous = new List<OU>();
			try
			{
				using (var myDe = new DirectoryEntry(LdapPath))
				{
					using (var mySearcher = new DirectorySearcher(myDe, "(objectCategory=organizationalUnit)", new[] {"Name"}, SearchScope.OneLevel))
					{
						// No PageSize is set here, so results stop at the server's size limit,
						// unlike the other searches.
						using (var results = mySearcher.FindAll())
						foreach (SearchResult result in results)
						{
							try
							{
								// An OU missing a Name value throws; it is traced and skipped so
								// the rest still load.
								ous.Add(new OU(result.Path, result.Properties["Name"][0].ToString(), "organizationalUnit", this));    
							}
							catch
							{
								if (Tracer.Enabled)
								{
									Tracer.Log("Could not add OU " + result.Path + " to collection.");
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptionToEventLog(ex);
				Tracer.LogExit(ex);
				throw;
			}
			Tracer.LogExit();
			return ous;
		}

		public List<OU> GetContainers(bool showAdvancedViewContainers)
		{
			Tracer.LogEntrance();
			var ous = new List<OU>();
			try
			{
				using (var myDe = new DirectoryEntry(LdapPath))
				{
					// Enumerates direct children instead of searching. A container is kept only
					// when its showInAdvancedViewOnly flag equals the argument, so passing true
					// returns only advanced-view containers. A container lacking that attribute
					// is treated as not advanced-view-only.
					foreach (var childObject in from DirectoryEntry childObject in myDe.Children 
                                                where childObject.SchemaClassName == "organizationalUnit" || (childObject.SchemaClassName == "container" && (childObject.Properties["showInAdvancedViewOnly"].Count > 0 && (bool)childObject.Properties["showInAdvancedViewOnly"][0]) == showAdvancedViewContainers) 
                                                select childObject)
					{
						try
						{
							ous.Add(new OU(childObject.Path, childObject.Properties["Name"][0].ToString(), childObject.SchemaClassName,this));
						}
						catch
						{
							if (Tracer.Enabled)
							{
								Tracer.Log("Could not add OU " + childObject.Path + " to collection.");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptionToEventLog(ex);
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
			Tracer.LogExit();
			return ous;
		}
		/// <summary>
		/// Gets a collection of the computers in the container.
		/// </summary>
		/// <returns>A list of computers defined in the container.</returns>
		public ReadOnlyCollection<ActiveDirectoryObjectName> GetComputers(bool recursive)
		{
			Tracer.LogEntrance();
			var computers = new List<ActiveDirectoryObjectName>();
			try
			{
				using (var myDe = new DirectoryEntry(LdapPath))
				{
					using (var mySearcher = new DirectorySearcher(myDe, "(objectCategory=computer)", new[] { "dNSHostName", "Name", "Path" }, recursive ? SearchScope.Subtree : SearchScope.OneLevel))
					{
						mySearcher.PageSize = 1000;
						using (var results = mySearcher.FindAll())
						foreach (SearchResult result in results)
						{
							string name;
							// Prefers the DNS host name, then the Name, then an empty string, so
							// every result yields an entry.
							if (PropertyExists(result, "dNSHostName"))
							{
								name = result.Properties["dNSHostName"][0].ToString();
							}
							else if (PropertyExists(result, "Name"))
							{
								name = result.Properties["Name"][0].ToString();
							}
							else
							{
								name = string.Empty;
							}
							var adObject = new ActiveDirectoryObjectName(name, result.Path, RootDomain);
							computers.Add(adObject);
						}
					}
				}

			}
			catch
			{
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
			Tracer.LogExit();
			return new ReadOnlyCollection<ActiveDirectoryObjectName>(computers);
		}

		public List<ActiveDirectoryObjectName> GetUsers(bool recursive)
		{
			Tracer.LogEntrance();
			var users = new List<ActiveDirectoryObjectName>();
			try
			{
				var searchScope = recursive ? SearchScope.Subtree : SearchScope.OneLevel;
				SearchResultCollection results;
				using (var myDe = new DirectoryEntry(LdapPath))
				{
					// Bitwise-AND matching rule on userAccountControl; 512 selects normal
					// accounts, and the rule matches only when that bit is set.
					using (var mySearcher = new DirectorySearcher(myDe, "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512))", new[] { "SAMAccountName" }, searchScope))
					{
						mySearcher.PageSize = 1000;
						// FindAll's results are read after the searcher and entry are disposed,
						// but before the collection itself is enumerated in the next statement.
						results = mySearcher.FindAll();
					}
				}
				// Users with no SAMAccountName value are dropped.
				using (results)
				users.AddRange(from SearchResult user in results where PropertyExists(user, "SAMAccountName") select new {user, samAccountName = user.Properties["SAMAccountName"][0].ToString()} into a select new ActiveDirectoryObjectName(a.samAccountName, a.user.Path, RootDomain));

			}
			catch
			{
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
			Tracer.LogExit();
			return users;
		}

		/// <summary>
		/// Verifies if a property has values in a search result.
		/// </summary>
		/// <param name="searchObject">The search result.</param>
		/// <param name="propertyName">Property name.</param>
		public static bool PropertyExists(SearchResult searchObject, string propertyName)
		{
			if (searchObject == null)
			{
				throw new ArgumentNullException("searchObject");
			}
			var ret = false;
			var prop = searchObject.Properties[propertyName];
			if (prop != null && prop.Count > 0)
			{
				ret = true;
			}
			return ret;
		}
	}
}
