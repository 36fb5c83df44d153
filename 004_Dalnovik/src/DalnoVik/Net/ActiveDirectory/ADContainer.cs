/*
 * Represents an Active Directory container by its LDAP path, display name, schema class and
 * parent, and queries the directory below it. GetOUs and GetContainers walk the immediate children
 * of the entry at LDAPPath and wrap the matching ones as OU objects whose parent is this
 * container, so a tree can be built one level at a time. GetComputers and GetUsers run a paged
 * LDAP search instead, either one level deep or over the whole subtree, and return AdObjectName
 * values tied to the domain a subclass supplies through RootDomain. A failure of the whole query
 * is traced and rethrown, while a single child that cannot be read is skipped.
 */
using System;
using System.Collections.Generic;
using DalnoVik.Diagnostics;

namespace DalnoVik.Net.ActiveDirectory
{
    public abstract class ADContainer
    {
        private readonly string className;
        private readonly string ldapPath;
        private readonly string name;
        /// <summary>
        /// Set to this by GetOUs and GetContainers for each child they create, giving every child a
        /// link back up the tree.
        /// </summary>
        private readonly ADContainer parent;

        /// <summary>
        /// A general reference to an Active Directory container
        /// </summary>
        /// <param name="ldapPath"></param>
        /// <param name="name">Display Name in eg. a tree</param>
        /// <param name="className">Type of container (organizationalUnit, container etc.)</param>
        /// <param name="parent"></param>
        protected ADContainer(string ldapPath, string name, string className, ADContainer parent)
        {
            this.name = name;
            this.ldapPath = ldapPath;
            this.className = className;
            this.parent = parent;
        }

        public ADContainer Parent
        {
            get { return parent; }
        }

        public string Name
        {
            get { return name; }
        }

        public string LDAPPath
        {
            get { return ldapPath; }
        }

        public string ClassName
        {
            get { return className; }
        }

        /// <summary>
        /// Returns a collection of OU's.
        /// </summary>
        /// <returns></returns>
        public List<OU> GetOUs()
        {
            Tracer.LogEntrance();
            List<OU> list = new List<OU>();
            try
            {
                // A failure here or while enumerating Children reaches the outer catch, which
                // writes it to the event log and rethrows, so the caller gets the exception rather
                // than a partial list.
                var de = new System.DirectoryServices.DirectoryEntry(LDAPPath);

                // Only immediate children are visited, not the whole subtree.
                foreach (System.DirectoryServices.DirectoryEntry subnode in de.Children)
                {
                    if (subnode.SchemaClassName == "organizationalUnit")
                    {
                        try
                        {
                            // The display name is the first value of the child's Name property; if
                            // it has none or reading fails, the inner catch skips just that child
                            // and traces it only when tracing is enabled.
                            list.Add(new OU(subnode.Path, subnode.Properties["Name"][0].ToString(),
                                            subnode.SchemaClassName, this));
                        }
                        catch
                        {
                            if (Tracer.Enabled) Tracer.Log("Could not add OU " + subnode.Path + " to collection.");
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

            return list;
        }


        /// <summary>
        /// Returns a collection of containers.
        /// </summary>
        /// <param name="showAdvancedViewContainers"></param>
        /// <returns></returns>
        public List<OU> GetContainers(bool showAdvancedViewContainers)
        {
            Tracer.LogEntrance();
            var list = new List<OU>();
            try
            {
                var de = new System.DirectoryServices.DirectoryEntry(LDAPPath);

                foreach (System.DirectoryServices.DirectoryEntry subnode in de.Children)
                {
                    // Organizational units are always included. A plain container is included only
                    // when its showInAdvancedViewOnly value equals the argument, so false lists
                    // the normally visible containers and true lists only the hidden ones. A
                    // missing value counts as false.
                    if (subnode.SchemaClassName == "organizationalUnit" ||
                        (subnode.SchemaClassName == "container" &&
                         (subnode.Properties["showInAdvancedViewOnly"].Count > 0 &&
                          (bool)subnode.Properties["showInAdvancedViewOnly"][0]) == showAdvancedViewContainers))
                    {
                        try
                        {
                            // Plain containers are wrapped as OU objects too; their ClassName
                            // keeps the schema class "container", so callers can tell them apart.
                            list.Add(new OU(subnode.Path, subnode.Properties["Name"][0].ToString(),
                                            subnode.SchemaClassName, this));
                        }
                        catch
                        {
                            if (Tracer.Enabled) Tracer.Log("Could not add OU " + subnode.Path + " to collection.");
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

            return list;
        }

        /// <summary>
        /// Gets computers within this container, including subcontainers when recursive is true.
        /// </summary>
        /// <returns></returns>
        public List<AdObjectName> GetComputers(bool recursive)
        {
            Tracer.LogEntrance();

            List<AdObjectName> retVal = new List<AdObjectName>();
            try
            {
                using (var de = new System.DirectoryServices.DirectoryEntry(LDAPPath))
                using (var deSearch = new System.DirectoryServices.DirectorySearcher(de))
                {
                // A nonzero PageSize makes the searcher fetch results in pages of 1000, so the
                // result count is not capped by the server's limit for a single response.
                deSearch.PageSize = 1000;
                deSearch.Filter = "(objectCategory=computer)";
                // With recursive false only direct children are searched; with true the whole
                // subtree below LDAPPath is searched.
                deSearch.SearchScope = recursive
                                           ? System.DirectoryServices.SearchScope.Subtree
                                           : System.DirectoryServices.SearchScope.OneLevel;
                // Disposing the result collection after enumeration releases its unmanaged
                // resources.
                using (System.DirectoryServices.SearchResultCollection results = deSearch.FindAll())
                foreach (System.DirectoryServices.SearchResult child in results)
                {
                    // Prefers the DNS host name, falls back to the Name attribute, and leaves an
                    // empty name when neither has a value; AdObjectName then lowercases it, so
                    // "PC01.corp.local" becomes "pc01.corp.local".
                    string name = "";
                    if (ADUtils.ADPropertyExists(child, "dNSHostName"))
                        name = child.Properties["dNSHostName"][0].ToString();
                    else if (ADUtils.ADPropertyExists(child, "Name"))
                        name = child.Properties["Name"][0].ToString();


                    AdObjectName computerObject = new AdObjectName(name, child.Path, RootDomain);
                    retVal.Add(computerObject);
                }
                }
            }
            catch
            {
                // Only the exit is traced before rethrowing; unlike GetOUs, nothing is written to
                // the event log.
                Tracer.LogExit("Rethrowing exception");
                throw;
            }
            Tracer.LogExit();
            return retVal;
        }

        public List<AdObjectName> GetUsers(bool recursive)
        {
            Tracer.LogEntrance();

            List<AdObjectName> retVal = new List<AdObjectName>();
            try
            {
                using (var de = new System.DirectoryServices.DirectoryEntry(LDAPPath))
                using (var deSearch = new System.DirectoryServices.DirectorySearcher(de))
                {
                deSearch.PageSize = 1000;
                // Matches user objects whose userAccountControl has bit 512 (the normal-account
                // flag) set, using the LDAP bitwise-AND matching rule; a value of 514, which is
                // 512 plus the disabled bit 2, still matches.
                deSearch.Filter = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512))";
                // Asks the server to return SAMAccountName, so it can appear in each result's
                // Properties.
                deSearch.PropertiesToLoad.Add("SAMAccountName");
                deSearch.SearchScope = recursive
                                           ? System.DirectoryServices.SearchScope.Subtree
                                           : System.DirectoryServices.SearchScope.OneLevel;
                using (System.DirectoryServices.SearchResultCollection results = deSearch.FindAll())
                foreach (System.DirectoryServices.SearchResult child in results)
                {
                    // Results without a SAMAccountName are dropped rather than added with an empty
                    // name.
                    if (ADUtils.ADPropertyExists(child, "SAMAccountName"))
                    {
                        string name = child.Properties["SAMAccountName"][0].ToString();
                        AdObjectName computerObject = new AdObjectName(name, child.Path, RootDomain);
                        retVal.Add(computerObject);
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
            return retVal;
        }

        /// <summary>
        /// Supplies the domain attached to each AdObjectName that GetComputers and GetUsers return.
        /// </summary>
        public abstract Domain RootDomain { get; }
    }

/// <summary>
/// Pairs a lowercased host or user name with its LDAP path and domain; lowercasing happens only in
/// the constructors, so a value written to Name later keeps its case.
/// </summary>
public class AdObjectName
    {
        /// <summary>
        /// Stays empty when the three-argument constructor is used.
        /// </summary>
        private readonly string dnsName = "";
        private readonly string ldapPath;
        private readonly Domain myDomain;

        public AdObjectName(string name, string ldapPath, Domain myDomain)
        {
            // A null name throws here, because ToLower is called on it.
            Name = name.ToLower();
            this.ldapPath = ldapPath;
            this.myDomain = myDomain;
        }

        public AdObjectName(string name, string ldapPath, Domain myDomain, string dnsName)
        {
            Name = name.ToLower();
            this.ldapPath = ldapPath;
            this.myDomain = myDomain;
            this.dnsName = dnsName;
        }

        public Domain MyDomain
        {
            get { return myDomain; }
        }

        public string DnsName
        {
            get { return dnsName; }
        }

        /// <summary>
        /// Hostname or username
        /// </summary>
        public string Name { get; set; }

        public string LdapPath
        {
            get { return ldapPath; }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
