/*
 * Lists Active Directory computers as PowerShell objects, taking them from domains, distinguished
 * names, security groups or organizational units according to the parameter set. ProcessRecord
 * calls one Process method per set. Each gathers ADComputer batches through the static helpers,
 * either a DirectorySearcher query under a container or a walk of a group's member values, and
 * passes every batch to WriteComputers. WriteComputers drops the computers named by Exclude, which
 * are resolved once into the shared _excludeComputers set, and writes the rest. An optional CSV
 * file supplies extra properties that are attached to each computer.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;
using System.Management.Automation.Runspaces;
using System.Security.Permissions;
using System.Globalization;
using Dalnovik.Adx.CsvParser;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx
{
    /// <summary>
    /// With no set-specific parameter the Domain set is chosen, so a bare call lists the computers
    /// of the current user's DNS domain, which BeginProcessing fills in.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaltafenADComputer", DefaultParameterSetName = "Domain", SupportsShouldProcess = false)]
    public class GetCaltafenADComputerCommand : PSCmdlet
    {
        #region cmdlet parameters

        /// <summary>
        /// Name patterns apply in every set; '*' works as a wildcard both in the LDAP name filter
        /// and in the group member match.
        /// </summary>
        [Parameter(Position = 1)]
        public string[] Name { get; set; }

        [Parameter(ParameterSetName = "Domain", Mandatory = false)]
        public string[] Domain { get; set; }

        [Parameter(ParameterSetName = "DN", Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("DN")]
        public string[] DistinguishedName { get; set; }

        [Parameter(ParameterSetName = "Group", Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public string[] Group { get; set; }

        [Parameter(ParameterSetName = "OU", Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("OU")]
        public string[] OrganizationalUnit { get; set; }

        /// <summary>
        /// Each value may name a computer, group or OU by name, DNS host name or distinguished
        /// name; see ResolveExcludes.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string[] Exclude { get; set; }

        /// <summary>
        /// Extra LDAP attributes loaded in addition to those ADComputer asks for.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string[] Property { get; set; }

        [Parameter]
        public String CustomPropertyFile
        {
            get { return _customPropertyFile; }
            // The path is resolved against the current PowerShell location into a provider path. A
            // null or empty value keeps the earlier value, which is null by default, and a null
            // file means no custom properties.
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _customPropertyFile = SessionState.Path.GetUnresolvedProviderPathFromPSPath(value);
                }
            }
        }

        /// <summary>
        /// For OU and DN this chooses between a one-level and a subtree search, and for Group it
        /// decides whether nested groups are walked. The Domain set always searches the whole
        /// subtree.
        /// </summary>
        [Parameter(ParameterSetName = "OU")]
        [Parameter(ParameterSetName = "DN")]
        [Parameter(ParameterSetName = "Group")]
        public SwitchParameter Recurse { get; set; }

        #endregion

        private const string LdapPrefix = "LDAP://";
        /// <summary>
        /// Computers left out of every batch. It stays null until Exclude is first resolved, then
        /// is kept for the rest of the pipeline.
        /// </summary>
        private HashSet<ADComputer> _excludeComputers;
        private String _customPropertyFile;

        public GetCaltafenADComputerCommand()
        {
            Tracer.LogEntrance();
            // Tracing is set up for each cmdlet instance and writes to the log file named here.
            CommandHelper.InitializeTracing("GetCaltafenADComputerCommand.log");
            Tracer.LogExit();
        }

        #region  Static methods

        /// <summary>
        /// Starts the group walk with a fresh set, so a computer reached through several nested
        /// groups is returned once, as far as ADComputer equality treats the copies as equal.
        /// </summary>
        public static IEnumerable<ADComputer> GetComputersFromGroupDirectoryEntry(DirectoryEntry groupDirectoryEntry, bool recurse, string[] nameFilter, string[] extraProperties, CustomComputerProperties property)
        {
            Tracer.LogEntrance(groupDirectoryEntry, recurse, nameFilter, extraProperties, property);
            var computers = new HashSet<ADComputer>();
            GetADComputersFromGroupDirectoryEntry(groupDirectoryEntry, recurse, ref computers, nameFilter, extraProperties, property);
            return Tracer.LogExit(computers);
        }

        public static CustomComputerProperties GetCustomPropertiesDictionary(String propertyFile)
        {
            Tracer.LogEntrance(propertyFile);
            // A null path yields null, which AddCustomProperties treats as nothing to add; a
            // non-null path is parsed again on every call.
            var result = propertyFile == null ? null : Parser.ParseCsvFile(propertyFile);
            return Tracer.LogExit(result);
        }

        /// <summary>
        /// This overload loads only the default ADComputer properties and adds no custom
        /// properties.
        /// </summary>
        public static IEnumerable<ADComputer> GetComputersFromContainerDirectoryEntry(DirectoryEntry searchRoot, bool recurse, string[] nameFilter)
        {
            Tracer.LogEntrance(searchRoot, recurse, nameFilter);
            var result = GetComputersFromContainerDirectoryEntry(searchRoot, recurse, nameFilter, null, null);
            return Tracer.LogExit(result);
        }

        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true, PermissionAccess = DirectoryServicesPermissionAccess.Browse)]
        public static IEnumerable<ADComputer> GetComputersFromContainerDirectoryEntry(DirectoryEntry searchRoot, bool recurse, string[] nameFilter, string[] propertiesToLoad, CustomComputerProperties custom)
        {
            Tracer.LogEntrance(searchRoot, recurse, nameFilter, propertiesToLoad, custom);

            var computers = new List<ADComputer>();

            using (var searcher = new DirectorySearcher(searchRoot))
            {
                // Setting a page size makes the search paged, so containers holding more computers
                // than the server's result limit are still returned in full.
                searcher.PageSize = 1000;
                searcher.Filter = "(objectCategory=computer)";
                if (nameFilter != null)
                {
                    // Example: the names PC1 and SRV* turn the filter into
                    // (&(objectCategory=computer)(|(name=PC1)(name=SRV*))).
                    searcher.Filter = CreateNameFilter(searcher.Filter, nameFilter);
                }

                // OneLevel returns only the direct children of searchRoot, while Subtree also
                // includes nested OUs and containers.
                searcher.SearchScope = recurse ? SearchScope.Subtree : SearchScope.OneLevel;

                // ADComputer needs its own properties loaded to build from a SearchResult, so
                // those always come first and the caller's extras are appended.
                var properties = new List<string>(ADComputer.GetPropertyNames());
                if (propertiesToLoad != null)
                {
                    properties.AddRange(propertiesToLoad);
                }

                searcher.PropertiesToLoad.AddRange(properties.ToArray());

                var result = searcher.FindAll();

                // All results are read inside the using block, because the searcher is disposed at
                // its end.
                foreach (SearchResult sr in result)
                {
                    var computer = new ADComputer(sr);
                    AddCustomProperties(computer, custom);
                    computers.Add(computer);
                }
            }
            return Tracer.LogExit(computers);
        }

        /// <summary>
        /// Wraps the base filter and an OR of name clauses in an AND, so a computer passes when it
        /// matches the base filter and any one name. Values are inserted as given, so LDAP
        /// wildcards in them keep working.
        /// </summary>
        private static string CreateNameFilter(string filter, IEnumerable<string> nameFilter)
        {
            Tracer.LogEntrance(filter, nameFilter);
            var builder = new StringBuilder(200);
            builder.Append("(&");
            builder.Append(filter);
            builder.Append("(|");

            foreach (string f in nameFilter)
            {
                builder.Append("(name=");
                builder.Append(f);
                builder.Append(")");
            }
            builder.Append("))");
            return Tracer.LogExit(builder.ToString());
        }

        private static String DnToLdap(string dn)
        {
            var old = (dn).Replace("/", "\\/");
            return LdapPrefix + old;
        }

        /// <summary>
        /// Walks the group's "member" values. Computers are added when they match the name filter,
        /// and member groups are entered only when recurse is set, each once, so groups that hold each
        /// other end the walk. Members that no longer exist are logged and skipped.
        /// </summary>
        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true, PermissionAccess = DirectoryServicesPermissionAccess.Browse)]
        private static void GetADComputersFromGroupDirectoryEntry(DirectoryEntry directoryEntry, bool recurse, ref HashSet<ADComputer> computersFound, IEnumerable<string> nameFilter, string[] extraProperties, CustomComputerProperties customProperties, HashSet<string> groupsVisited = null)
        {
            Tracer.LogEntrance(directoryEntry != null ? directoryEntry.Path : "[NULL]", recurse, computersFound, nameFilter, extraProperties, customProperties);
            // Only the outermost call creates the visited set and recursive calls share it; group
            // DNs are compared without regard to case.
            groupsVisited = groupsVisited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (directoryEntry.Properties["member"] != null)
            {
                foreach (String member in directoryEntry.Properties["member"])
                {
                    Tracer.Log(LogLevels.Verbose, "Processing member " + member);
                    // The member is looked up on the server the group was read from, when its
                    // path names one (as the paths from ADUC do).
                    string ldapPath = new Dalnovik.Identity.NameDistinguished(member).ToLdapPath(new Dalnovik.Identity.NameLdapPath(directoryEntry.Path).GetDomainController()).Value;
                    // A member that doesn't resolve falls through to the log line below, while one
                    // that does reaches continue and skips it.
                    if (DirectoryEntry.Exists(ldapPath))
                    {
                        using (DirectoryEntry entry = new DirectoryEntry(ldapPath))
                        {
                            // The name filter applies only to computers; a group is entered
                            // whatever its name.
                            if (entry.IsComputer() && (nameFilter == null || Matches(nameFilter, entry.NameProperty())))
                            {
                                ADComputer pcMember = new ADComputer(entry, extraProperties);
                                Tracer.Log(LogLevels.Verbose, "Adding computer " + pcMember);
                                AddCustomProperties(pcMember, customProperties);
                                computersFound.Add(pcMember);
                            }
                            else if (recurse && entry.IsGroup() && groupsVisited.Add(member))
                            {
                                GetADComputersFromGroupDirectoryEntry(entry, true, ref computersFound, nameFilter, extraProperties, customProperties, groupsVisited);
                            }
                            // Reached for every existing member, including computers that fail the
                            // filter and groups passed over because recurse is off, so only
                            // missing members get logged.
                            continue;
                        }
                    }
                    Tracer.Log("The object '{0}' from the member property of the group '{1}' does not exist. It will be ignored.", member, directoryEntry.Path);
                }
            }
            Tracer.LogExit("Found " + computersFound.Count + " computers");
        }

        private static bool Matches(IEnumerable<string> nameFilter, string computerName)
        {
            Tracer.LogEntrance(LogLevels.Verbose, nameFilter, computerName);
            // Each pattern becomes a regular expression by turning '*' into '.*', so SRV* becomes
            // SRV.*. A pattern counts when Regex.IsMatch finds it in the name with case ignored,
            // and any single pattern is enough.
            var regexes = nameFilter.Select(filter => filter.Replace("*", ".*"));
            var result = regexes.Any(exp => Regex.IsMatch(computerName, exp, RegexOptions.IgnoreCase));
            return Tracer.LogExit(result);
        }

        private static void AddCustomProperties(ADComputer computer, CustomComputerProperties properties)
        {
            // Null means no custom property file was given, which is a normal case here.
            if (properties != null)
            {
                properties.AddCustomComputerProperties(computer);
            }
        }

        private static string GetDomainLdapPath(string domain)
        {
            Tracer.LogEntrance(domain);
            // Turns a domain name into the LDAP path of its root, which is then used as a search
            // root.
            return Tracer.LogExit(new Dalnovik.Identity.DomainIdentity(domain).LdapPath.Value);
        }

        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true)]
        private static IEnumerable<ADComputer> FindComputersInGroup(string groupName, bool recurse, IEnumerable<string> nameFilter, string[] extraProperties, CustomComputerProperties custom)
        {
            Tracer.LogEntrance(groupName, recurse, nameFilter, extraProperties, custom);

            string domainLdapPath = null;
            // A DOMAIN\Group name is split, so CORP\Servers searches the CORP domain for Servers.
            // With no backslash, or more than one, the whole text is the group name and the
            // searcher's default root is used.
            var groupNameParts = groupName.Split('\\');
            if (groupNameParts.Length == 2)
            {
                domainLdapPath = GetDomainLdapPath(groupNameParts[0]);
                groupName = groupNameParts[1];
            }

            // 1.2.840.113556.1.4.803 is the LDAP bitwise-AND matching rule. Here it tests the
            // security-enabled bit of groupType, so distribution groups with the same name are not
            // found.
            string filter = String.Format(CultureInfo.InvariantCulture, "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(name={0}))", groupName);
            Tracer.Log("AD Search filter: " + filter);

            var searcher = new DirectorySearcher(filter);
            if (domainLdapPath != null)
            {
                Tracer.Log("Setting search root to " + domainLdapPath);
                searcher.SearchRoot = new DirectoryEntry(domainLdapPath);
            }

            // Only the first matching group is used. When none is found, this group ends with
            // InvalidSecurityGroupException, which ProcessRecord reports.
            var result = searcher.FindOne();

            if (result == null)
            {
                throw Tracer.LogExit(new InvalidSecurityGroupException(groupName));
            }

            var computersFound = new HashSet<ADComputer>();

            DirectoryEntry entry = result.GetDirectoryEntry();
            GetADComputersFromGroupDirectoryEntry(entry,
                                                recurse,
                                                ref computersFound,
                                                nameFilter,
                                                extraProperties,
                                                custom);

            return Tracer.LogExit(computersFound);
        }

        private static IEnumerable<DirectoryEntry> FindOrganizationalUnits(string ou)
        {
            Tracer.LogEntrance(ou);
            // Searches from the default root for every OU with this ou value, wherever it sits.
            var filter = String.Format(CultureInfo.InvariantCulture, "(&(objectCategory=organizationalUnit)(ou={0}))", ou);
            var searcher = new DirectorySearcher(filter);
            var results = searcher.FindAll();
            if (results.Count > 0)
            {
                foreach (SearchResult result in results)
                {
                    // Entries are produced lazily as the caller enumerates, and the exit log runs
                    // only once enumeration finishes.
                    yield return result.GetDirectoryEntry();
                }
            }
            Tracer.LogExit();
        }

        #endregion

        #region Cmdlet overrides

        protected override void BeginProcessing()
        {
            Tracer.LogEntrance();
            
            // USERDNSDOMAIN holds the DNS domain of the logged-on user; it becomes the default
            // when no Domain is given.
            if ((ParameterSetName == "Domain" || ParameterSetName == "Name") &&
                (Domain == null || Domain.Length == 0)
               )
            {
                Domain = new[] { Environment.GetEnvironmentVariable("USERDNSDOMAIN") };
            }
            
            // Excludes given as arguments are resolved once, up front, into a set that WriteComputers
            // subtracts from each batch.
            if (Exclude != null)
            {
                _excludeComputers = new HashSet<ADComputer>();
                ResolveExcludes();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Runs once for each pipeline input object, with parameters bound from it by property
        /// name.
        /// </summary>
        protected override void ProcessRecord()
        {
            Tracer.LogEntrance();
            try
            {
                switch (ParameterSetName)
                {
                    case "Domain":
                            ProcessDomain();
                            break;
                    case "DN":
                            ProcessDistinguishedName();
                            break;
                    case "Group":
                            ProcessSecurityGroup();
                            break;
                    case "OU":
                            ProcessOrganizationalUnit();
                            break;

                }
            }
            catch (Exception e)
            {
                // Any exception becomes a non-terminating error, so later pipeline input is still
                // processed. The remaining values in this record's array are skipped, and the
                // error target is the whole array.
                switch (ParameterSetName)
                {
                    case "Domain":
                        WriteError(new ErrorRecord(e, "InvalidDomain", ErrorCategory.InvalidArgument, Domain));
                        break;
                    case "OU":
                        WriteError(new ErrorRecord(e, "InvalidDomain", ErrorCategory.InvalidArgument, OrganizationalUnit));
                        break;
                    case "DN":
                        WriteError(new ErrorRecord(e, "InvalidDN", ErrorCategory.InvalidArgument, DistinguishedName));
                        break;
                    case "Group":
                        WriteError(new ErrorRecord(e, "InvalidGroup", ErrorCategory.InvalidArgument, Group));
                        break;
                }
            }
            Tracer.LogExit();
        }

        private void ProcessOrganizationalUnit()
        {
            Tracer.LogEntrance();
            // Each OU name can match several OUs. Every match is searched on its own and its
            // computers are written as a separate batch, and the custom property file is parsed
            // again for each OU.
            foreach (var computers in OrganizationalUnit
                                      .Select(ou => FindOrganizationalUnits(ou))
                                      .SelectMany(organizationalUnits => organizationalUnits, (organizationalUnits, de) => GetComputersFromContainerDirectoryEntry(de, Recurse.ToBool(), Name, Property, GetCustomPropertiesDictionary(CustomPropertyFile))))
            {
                WriteComputers(computers);
            }
            Tracer.LogExit();
        }

        private void ProcessSecurityGroup()
        {
            Tracer.LogEntrance();

            foreach (string g in Group)
            {
                Tracer.Log("Group: " + g);
                // Recurse converts implicitly to bool and decides whether member groups are
                // walked.
                IEnumerable<ADComputer> computers = FindComputersInGroup(g, Recurse, Name, Property, GetCustomPropertiesDictionary(CustomPropertyFile));
                WriteComputers(computers);
            }
            
            Tracer.LogExit();
        }

        private void ProcessDistinguishedName()
        {
            Tracer.LogEntrance();
            // Each DN is opened directly as an LDAP path and searched one level deep, or as a
            // subtree with Recurse.
            foreach (var computers in DistinguishedName
                                      .Select(dn => GetComputersFromContainerDirectoryEntry(new DirectoryEntry(DnToLdap(dn)), Recurse.ToBool(), Name, Property, GetCustomPropertiesDictionary(CustomPropertyFile))))
            {
                WriteComputers(computers);
            }

            Tracer.LogExit();
        }

        private void ProcessDomain()
        {
            Tracer.LogEntrance();

            foreach (string d in Domain)
            {
                // Domains are always searched as a subtree from their root, so computers in any OU
                // below it are included.
                IEnumerable<ADComputer> computers = GetComputersFromContainerDirectoryEntry(
                    new DirectoryEntry(GetDomainLdapPath(d)), true, Name, Property, GetCustomPropertiesDictionary(CustomPropertyFile));
                WriteComputers(computers);
            }
            Tracer.LogExit();
        }

        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true, PermissionAccess = DirectoryServicesPermissionAccess.Browse)]
        private void ResolveExcludes()
        {
            Tracer.LogEntrance();
            foreach (string e in Exclude)
            {
                // One query per value matches OUs, computers and groups whose name, DNS host name
                // or distinguished name equals it, so a short name, a host name or a full DN all
                // work.
                string filter = string.Format(CultureInfo.InvariantCulture, "(&(|(objectCategory=organizationalUnit)(objectCategory=computer)(objectCategory=group))(|(name={0})(dNSHostName={0})(distinguishedName={0})))", e);
                var searcher = new DirectorySearcher(filter);
                searcher.PropertiesToLoad.Add("objectClass");
                SearchResultCollection result = searcher.FindAll();

                // Groups are expanded recursively and OUs as a subtree, while a matched computer
                // is added itself. Matches of any other kind add nothing.
                foreach (DirectoryEntry entry in result.Cast<SearchResult>().Select(res => res.GetDirectoryEntry()))
                {
                    if (entry.IsGroup())
                    {
                        foreach(var c in GetComputersFromGroupDirectoryEntry(entry, true, null, null, null))
                        {
                            _excludeComputers.Add(c);
                        }
                    }
                    else if (entry.IsOrganizationalUnit())
                    {
                        foreach (var c in GetComputersFromContainerDirectoryEntry(entry, true, null, null, null))
                        {
                            _excludeComputers.Add(c);
                        }
                    }
                    else if (entry.IsComputer())
                    {
                        _excludeComputers.Add(new ADComputer(entry));
                    }
                }
            }
            Tracer.LogExit();
        }

        private void WriteComputers(IEnumerable<ADComputer> computers)
        {
            Tracer.LogEntrance(computers);
            if (Exclude != null)
            {
                // Exclude bound from pipeline input is still unset in BeginProcessing, so it is
                // resolved here at the first batch.
                if (_excludeComputers == null)
                {
                    _excludeComputers = new HashSet<ADComputer>();
                    ResolveExcludes();
                }
                // ExceptWith compares through ADComputer equality, so an excluded computer is
                // removed only when it equals the batch entry. Copying into a set also drops
                // duplicates within the batch.
                var activeComputers = new HashSet<ADComputer>(computers);
                activeComputers.ExceptWith(_excludeComputers);
                computers = activeComputers;
            }
            // TakeWhile checks Stopping before each write, so a pipeline stop, such as Ctrl+C,
            // ends output at the next computer.
            foreach (var computer in computers.TakeWhile(c => !Stopping))
            {
                WriteObject(computer.AsPSObject());
            }
            Tracer.LogExit();
        }

        #endregion

        public static IEnumerable<ADComputer> GetComputersFromDirectoryEntry(DirectoryEntry entry, bool recurse, string customPropertyFile)
        {
            // Returns the computers an entry stands for: the computer itself, a group's members or
            // a container's children, while entries of other kinds yield nothing. As an iterator,
            // none of this runs until the caller enumerates.
            Tracer.LogEntrance(entry != null ? entry.Path : "[NULL]", recurse, customPropertyFile);

            CustomComputerProperties dict = null;
            // The custom file is used only when it exists; otherwise the computers get no custom
            // properties.
            if (!string.IsNullOrEmpty(customPropertyFile) && File.Exists(customPropertyFile))
            {
                dict = GetCustomPropertiesDictionary(customPropertyFile);
            }

            if (entry.IsComputer())
            {
                var c = new ADComputer(entry);
                AddCustomProperties(c, dict);
                yield return c;
            }
            else if (entry.IsGroup())
            {
                foreach (var c in GetComputersFromGroupDirectoryEntry(entry, recurse, null, null, dict))
                {
                    yield return c;
                }
            }
            else if (entry.IsContainer())
            {
                foreach (var c in GetComputersFromContainerDirectoryEntry(entry, recurse, null, null, dict))
                {
                    yield return c;
                }
            }
            Tracer.LogExit();
        }
    }
}
