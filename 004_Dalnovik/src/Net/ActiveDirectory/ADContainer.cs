/*
 * Wraps a directory object by LDAP path and lists what lies beneath it. GetOUs and GetContainers
 * enumerate direct children and create OU objects that point back to this container as parent.
 * GetSecurityGroups, GetComputers and GetUsers run LDAP searches and wrap each hit in an
 * AdObjectName bound to the RootDomain that a subclass supplies. Failures on a single child are
 * traced and skipped, while failures of the whole listing are rethrown.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System;
using Dalnovik.Diagnostics;

namespace Dalnovik.Net.ActiveDirectory
{
	public abstract class ADContainer
	{
		private readonly ADContainer parent;
		private readonly string name;
		private readonly string ldapPath;
		private readonly string className;

		public ADContainer(string ldapPath, string name, string className, ADContainer parent)
		{
			this.name = name;
			this.ldapPath = ldapPath;
			this.className = className;
			this.parent = parent;
		}

		/// <summary>
		/// Returns the container that the current container is stored in.
		/// </summary>
		public ADContainer Parent
		{
			get
			{
				return parent;
			}
		}

		/// <summary>
		/// The name of the container
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}
		
		/// <summary>
		/// The LDAP path that describes where the container is stored
		/// </summary>
		public string LDAPPath
		{
			get
			{
				return ldapPath;
			}
		}

		/// <summary>
		/// The AD objects class name
		/// </summary>
		public string ClassName
		{
			get
			{
				return className;
			}
		}
		
		/// <summary>
		/// Returns the root domain object that this container belongs to.
		/// </summary>
		public abstract Domain RootDomain
		{
			get;
		}

		/// <summary>
		/// List all child organizational units
		/// </summary>
		public List<OU> GetOUs()
		{
			Tracer.LogEntrance();
			List<OU> ous = new List<OU>();
			// Enumeration failures are written to the event log and rethrown, while a child that
			// cannot be wrapped is only traced and skipped.
			try
			{
				DirectoryEntry de = new DirectoryEntry(LDAPPath);
				foreach (DirectoryEntry child in de.Children)
				{
					if (child.SchemaClassName == "organizationalUnit")
					{
						try
						{
							// A child without a Name value makes the index throw, and the inner
							// catch turns that into a skip.
							ous.Add(new OU(child.Path, child.Properties["Name"][0].ToString(), child.SchemaClassName, this));
						}
						catch
						{
							if (Tracer.Enabled)
								Tracer.Log("Could not add OU " + child.Path + " to collection.");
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

		public List<AdObjectName> GetSecurityGroups()
		{
			Tracer.LogEntrance();
			List<AdObjectName> securityGroups = new List<AdObjectName>();
			try
			{
				using (DirectoryEntry rootOUEntry = new DirectoryEntry(LDAPPath))
				using (DirectorySearcher searcher = new DirectorySearcher(rootOUEntry))
				{
				// A nonzero PageSize makes the searcher page through results, 1000 per page,
				// instead of stopping at the server's size limit.
				searcher.PageSize = 1000;
				searcher.Filter = "(objectCategory=group)";
				// OneLevel returns only groups directly under this container, not groups in nested
				// ones.
				searcher.SearchScope = SearchScope.OneLevel;
				using (SearchResultCollection objects = searcher.FindAll())
				foreach (SearchResult result in objects)
				{
					string name = "";
					// A group without a Name gets an empty name; AdObjectName lower-cases whatever
					// name it is given.
					if (ADUtils.ADPropertyExists(result, "Name"))
						name = result.Properties["Name"][0].ToString();

					AdObjectName objName = new AdObjectName(name, result.Path, RootDomain);
					securityGroups.Add(objName);
				}
				}
			}
			catch
			{
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
			Tracer.LogExit();
			return securityGroups;
		}
		
		/// <summary>
		/// List all child containers
		/// </summary>
		public List<OU> GetContainers(bool showAdvancedViewContainers)
		{
			Tracer.LogEntrance();
			List<OU> containers = new List<OU>();
			try
			{
				DirectoryEntry de = new DirectoryEntry(LDAPPath);
				foreach (DirectoryEntry child in de.Children)
				{
					// A plain container is included only when its showInAdvancedViewOnly flag
					// equals the argument; a missing flag counts as false.
					if (child.SchemaClassName == "organizationalUnit" || (child.SchemaClassName == "container" && (((child.Properties["showInAdvancedViewOnly"].Value as bool?) ?? false) == showAdvancedViewContainers)))
					{
						try
						{
							// Same wrapping and skip-on-failure as GetOUs, applied to both
							// organizational units and matching containers.
							containers.Add(new OU(child.Path, child.Properties["Name"][0].ToString(), child.SchemaClassName, this));
						}
						catch
						{
							if (Tracer.Enabled)
								Tracer.Log("Could not add OU " + child.Path + " to collection.");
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
			return containers;
		}

		/// <summary>
		/// List all child computers
		/// </summary>
		public List<AdObjectName> GetComputers(bool recursive)
		{
			Tracer.LogEntrance();
			List<AdObjectName> computers = new List<AdObjectName>();
			try
			{
				using (DirectoryEntry rootOUEntry = new DirectoryEntry(LDAPPath))
				using (DirectorySearcher searcher = new DirectorySearcher(rootOUEntry))
				{
				searcher.PageSize = 1000;
				searcher.Filter = "(objectCategory=computer)";

				// Subtree includes computers in nested containers; OneLevel returns only direct
				// children.
				if (recursive)
				{
					searcher.SearchScope = SearchScope.Subtree;
				}
				else
				{
					searcher.SearchScope = SearchScope.OneLevel;
				}

				using (SearchResultCollection objects = searcher.FindAll())
				foreach (SearchResult result in objects)
				{
					string name = "";
					// The DNS host name is preferred and the plain Name is the fallback; a
					// computer with neither is still listed with an empty name.
					if (ADUtils.ADPropertyExists(result, "dNSHostName"))
						name = result.Properties["dNSHostName"][0].ToString();
					else if (ADUtils.ADPropertyExists(result, "Name"))
						name = result.Properties["Name"][0].ToString();

					AdObjectName objName = new AdObjectName(name, result.Path, RootDomain);
					computers.Add(objName);
				}
				}
			}
			catch
			{
				Tracer.LogExit("Rethrowing exception");
				throw;
			}
            
			Tracer.LogExit();
			return computers;
		}


		/// <summary>
		/// List all child users
		/// </summary>
		public List<AdObjectName> GetUsers(bool recursive)
		{
			Tracer.LogEntrance();
			List<AdObjectName> users = new List<AdObjectName>();
			try
			{
				using (DirectoryEntry rootOUEntry = new DirectoryEntry(LDAPPath))
				using (DirectorySearcher searcher = new DirectorySearcher(rootOUEntry))
				{
				searcher.PageSize = 1000;
			 	// The bitwise-AND matching rule keeps only user objects whose userAccountControl
			 	// has the 512 bit set; besides the defaults, only SAMAccountName is requested.
			 	searcher.Filter = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512))";
		 		searcher.PropertiesToLoad.Add("SAMAccountName");
				
				if (recursive)
				{
					searcher.SearchScope = SearchScope.Subtree;
				}
				else
				{
					searcher.SearchScope = SearchScope.OneLevel;
				}

				using (SearchResultCollection objects = searcher.FindAll())
				foreach (SearchResult result in objects)
				{
					// Users without a SAMAccountName are skipped rather than listed with an empty
					// name.
					if (ADUtils.ADPropertyExists(result, "SAMAccountName"))
					{
						string name = result.Properties["SAMAccountName"][0].ToString();
						AdObjectName objName = new AdObjectName(name, result.Path, RootDomain);
						users.Add(objName);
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
			return users;
		}
	}
}
