/*
 * Represents one node of a directory tree by its LDAP path and display name, linked to the node it
 * was found under. GetOUs binds to the node's path, finds its direct organizational units (and
 * plain containers if asked), and wraps each one as a child whose parent is this node. Walking
 * down from a parentless root therefore builds the tree one level per call.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

using Dalnovik.Diagnostics;

namespace Dalnovik.Net.ActiveDirectory
{
	public class ActiveDirectoryContainer
	{
		public ActiveDirectoryContainer(string ldapPath, string name, ActiveDirectoryContainer parent, bool isBroken = false)
		{
			Name = name;
			LdapPath = ldapPath;
			Parent = parent;
			IsBroken = isBroken;
		}

		public bool IsBroken { get; private set; }

		public ActiveDirectoryContainer Parent { get; private set; }

		public string Name { get; private set; }

		public string LdapPath { get; private set; }

		public bool IsRoot { get { return Parent == null; } }


		/// <summary>
		/// Results come from a one-level search paged at 1000 entries. A child whose Name is
		/// missing is logged and skipped, while a bind or search failure is logged and rethrown.
		/// </summary>
		public List<ActiveDirectoryContainer> GetOUs(bool includeContainers = false)
		{
			Tracer.LogEntrance(includeContainers);
			var ret = new List<ActiveDirectoryContainer>();
			try
			{
				Tracer.Log("Searching {0}", LdapPath);
				using (var de = new DirectoryEntry(LdapPath))
				{
					var filter = includeContainers ? "(|(objectCategory=organizationalUnit)(objectCategory=container))" : "(objectCategory=organizationalUnit)";
					using (var searcher = new DirectorySearcher(de) { SearchScope = SearchScope.OneLevel, PageSize = 1000, Filter = filter})
					{
						searcher.PropertiesToLoad.Add("Name");
						using (var results = searcher.FindAll())
						foreach (SearchResult result in results)
						{
							try
							{
								ret.Add(new ActiveDirectoryContainer(result.Path, result.Properties["Name"][0].ToString(), this));
							}
							catch (Exception ex)
							{
								Tracer.Log("Could not open OU " + result.Path);
								Tracer.Log(ex);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.LogExit(ex);
				throw;
			}
			// Children are sorted by Name using culture-sensitive comparison before being
			// returned.
			ret.Sort((a, b) =>
				{
					return string.Compare(a.Name, b.Name);
				});
			return Tracer.LogExit(ret);
		}
	}
}
