using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// The set of computers targeted by a command.
    /// </summary>
    public sealed class Target : INotifyPropertyChanged
    {
        private const string ComputerPropertyFileParameterName = "CustomPropertyFile";
        private const string GetComputerCmdletName = "Get-CaltafenADComputer";
        private const string RecurseParameterName = "Recurse";

        private readonly DirectoryEntry[] _targetDirectoryEntries;

        private string _customPropertyFile;

        private bool _recurse;
        private List<ADComputer> _targetComputers;

        /// <summary>
        /// With null paths, TargetType stays None and no entries are created. The command line is
        /// then the bare cmdlet name.
        /// </summary>
        internal Target(string[] targetLdapPaths, bool recurse, string customPropertyFile)
        {
            Tracer.LogEntrance(targetLdapPaths, recurse, customPropertyFile);

            this.TargetType = TargetType.None;
            this._recurse = recurse;
            this._customPropertyFile = customPropertyFile;

                if(targetLdapPaths != null)
                {
                    // An empty array still counts as DistinguishedName, with zero entries.
                    this.TargetType = TargetType.DistinguishedName;
                
                    this._targetDirectoryEntries = new DirectoryEntry[targetLdapPaths.Length];
                    for (int i = 0; i < targetLdapPaths.Length; ++i)
                    {
                        var ldapPathUnderEdit = targetLdapPaths[i];
                        Tracer.Log(ldapPathUnderEdit);
                    
                        
                            var directoryEntry = new DirectoryEntry(ldapPathUnderEdit);
                            this._targetDirectoryEntries[i] = directoryEntry;
                            var computerInfoType = GetTargetType(directoryEntry);
                            if (i == 0)
                            {
                                this.TargetType = computerInfoType;
                            }
                            else
                            {
                                // Once the type falls back to DistinguishedName it stays there,
                                // since every later type either equals it or resets to it. For
                                // example, computer, group, group ends as DistinguishedName.
                                if (computerInfoType != this.TargetType)
                                {
                                    // If the computer info does not represents the same set of data types,
                                    // ie a mixture of groups and computer objects, default to the least
                                    // specific type
                                    this.TargetType = TargetType.DistinguishedName;
                                }
                            }
                            
                        
                    }

                    // Only exactly one path that is a computer object counts as a single computer.
                    if (this.TargetType == TargetType.ComputerNames &&
                        targetLdapPaths.Length == 1)
                    {
                     
                        this.TargetsSingleComputer = true;
                    }
                }
            
            Tracer.LogExit();
        }

        /// <summary>
        /// Gets a value indicating whether target computer info represents a single computer name.
        /// </summary>
        /// <value>
        ///     <c>true</c> if target computer info represents a single computer name; otherwise, <c>false</c>.
        /// </value>
        public bool TargetsSingleComputer { get; private set; }


        /// <summary>
        /// Gets or sets the computer property file.
        /// </summary>
        /// <value>
        /// The computer property file.
        /// </value>
        public string CustomPropertyFile
        {
            get { return this._customPropertyFile; }
            set
            {
                this._customPropertyFile = value;
                // The property file changes which computers resolve, so the cached list is dropped
                // and rebuilt on the next read.
                this._targetComputers = null;
                // The constant's text equals this property's name, so bindings see the right
                // change.
                this.OnPropertyChanged(ComputerPropertyFileParameterName);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to recurse when calculating the target AD computer list.
        /// </summary>
        /// <value>
        ///     <c>true</c> if recurse; otherwise, <c>false</c>.
        /// </value>
        public bool Recurse
        {
            // Domain targets always report true, whatever value was stored.
            get { return this.TargetType == TargetType.Domain || this._recurse; }
            set
            {
                this._recurse = value;
                this._targetComputers = null;
                // Both of these values are derived from the resolved list, which was just cleared.
                this.OnPropertyChanged("ComputerCount");
                this.OnPropertyChanged("ComputerSourceDisplayName");
                this.OnPropertyChanged(RecurseParameterName);
            }
        }

        /// <summary>
        /// Determines whether recursion is supported toggle through the
        /// "recurse" parameter (not sa supported when sdirectly editing
        /// computer or domain objects)
        /// </summary>
        /// <returns>
        ///   <c>true</c> if recursion is supported; otherwise, <c>false</c>..
        /// </returns>
        public bool SupportsRecursion
        { 
            get
            {
                return this.TargetType != TargetType.ComputerNames &&
                       this.TargetType != TargetType.Domain;
            }
        }

        /// <summary>
        /// Gets the kind of directory objects the target is made of.
        /// </summary>
        public TargetType TargetType { get; private set; }

        /// <summary>
        /// Gets the number of computers in the computer list.
        /// </summary>
        /// <value>
        /// The number of computers in the current calcualted computer list.
        /// </value>
        public int ComputerCount
        {
            // The first read resolves the computers through directory queries, which can be slow.
            get { return this.TargetComputers.Count; }
        }

        /// <summary>
        /// Gets the target computers.
        /// </summary>
        /// <value>
        /// The target computers.
        /// </value>
        private List<ADComputer> TargetComputers
        {
            get
            {
                if (this._targetComputers == null)
                {
                    this.ResolveTargetComputers();
                }

                return this._targetComputers;
            }
        }

        /// <summary>
        /// Gets the ADComputers.
        /// </summary>
        /// <value>
        /// The ADComputers.
        /// </value>
        public IEnumerable<ADComputer> ADComputers
        {
            get { return this.TargetComputers; }
        }

        /// <summary>
        /// Gets the computer source display name.
        /// </summary>
        /// <value>
        /// The computer source display name that summaries up computer list origin.
        /// </value>
        public string ComputerSourceDisplayName
        {
            get
            {
                var displayNameBuilder = new StringBuilder();
                // At most 8 names are listed. For example, 10 entries give eight names joined by
                // ", " followed by "...".
                for (int i = 0; i < Math.Min(8, this._targetDirectoryEntries.Length); ++i)
                {
                    if (this.TargetType == TargetType.ComputerNames)
                    {
                        // For computer targets, the name comes from the resolved list at the same
                        // index as the entry. This relies on each entry resolving to one computer,
                        // in order.
                        displayNameBuilder.Append(this.TargetComputers[i]);
                    }
                    else
                    {
                        displayNameBuilder.Append(this._targetDirectoryEntries[i].Name);
                    }

                    displayNameBuilder.Append(", ");
                }

                // Removes the ", " left after the last name.
                if (displayNameBuilder.Length >= 2)
                {
                    displayNameBuilder.Length -= 2;
                }

                if (this._targetDirectoryEntries.Length > 8)
                {
                    displayNameBuilder.Append("...");
                }

                return displayNameBuilder.ToString();
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary> 
        public event PropertyChangedEventHandler PropertyChanged;

        internal static Target CreateTarget(string[] distinguishedNames, PowerShellParser.Pipeline pipeline)
        {
            Tracer.LogEntrance(distinguishedNames, pipeline);

            Target result;
            if (pipeline != null)
            {
                // Only the first cmdlet of the pipeline is read for the recurse switch and the
                // property file.
                PowerShellParser.CmdletCall firstCall = pipeline[0];
                bool recurse = firstCall.HasSwitch(RecurseParameterName);
                string customPropertyFile = firstCall.GetParameterValue(ComputerPropertyFileParameterName);
                result = new Target(distinguishedNames, recurse, customPropertyFile);
            }
            else
            {
                result = new Target(distinguishedNames, false, null);
            }

            Tracer.LogExit(result);
            return result;
        }

        private static TargetType GetTargetType(DirectoryEntry directoryEntry)
        {
            Tracer.LogEntrance(directoryEntry);

            TargetType result;

            if(directoryEntry.IsComputer())
            {
                result = TargetType.ComputerNames;
            }
            else if (directoryEntry.IsGroup())
            {
                result = TargetType.Groups;
            }
            else if(directoryEntry.IsDomain())
            {
                result = TargetType.Domain;
            }
            else
            {
                result = TargetType.DistinguishedName;
            }

            return Tracer.LogExit(result);
        }

        internal string GetPowerShellCommandLine()
        {
            Tracer.LogEntrance();

            string result = null;
            switch (this.TargetType)
            {
                case TargetType.None:
                    result = GetComputerCmdletName;
                    break;

                case TargetType.ComputerNames:
                    // Get-CaltafenADComputer -name:'Computer1', 'Computer2'

                    result = GetResult(this.ADComputers.Select(c => c.Name), "name");
                    break;

                case TargetType.DistinguishedName:
                    result = GetResult(this.GetItemListFromPropertyName("distinguishedName"), "dn");
                    break;

                case TargetType.Groups:
                    result = GetResult(this.GetItemListFromPropertyName("name"), "group");
                    break;

                case TargetType.Domain:
                    result = GetResult(this.GetDomainNameList(), "domain");
                    break;
            }

            // ComputerNames never gets "-Recurse". Domain is already excluded by
            // SupportsRecursion, and its recursion is implied by the domain parameter. For
            // example, groups "Sales" and "O'Brien" with recursion give: Get-CaltafenADComputer
            // -group:'Sales', 'O''Brien' -Recurse
            if (this.SupportsRecursion && this.Recurse
                && this.TargetType != TargetType.Domain) // don't add "-Recurse" if we're already resolving a domain
            {
                result += " -Recurse";
            }

            if (!string.IsNullOrEmpty(this.CustomPropertyFile))
            {
                // The path is placed in single quotes, so embedded quotes are doubled the same way
                // as the names.
                result += String.Format(CultureInfo.InvariantCulture, @" -{0}:'{1}'", ComputerPropertyFileParameterName, EscapeSingleQuotes(this.CustomPropertyFile));
            }

            Tracer.LogExit(result);

            return result;
        }

        /// <summary>
        /// Gets the item list from property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        private IEnumerable<string> GetItemListFromPropertyName(string propertyName)
        {
            // One value per entry is cast to string; a multi-valued property would not be a string
            // here.
            return this._targetDirectoryEntries.Select(c => (string)c.Properties[propertyName].Value);
        }

        /// <summary>
        /// Gets the domain name list.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<string> GetDomainNameList()
        {
            return
                this._targetDirectoryEntries.Select(
                    c => new DomainIdentity(c.Properties["distinguishedName"].Value.ToString()).DnsName.Value);
        }

        private void ResolveTargetComputers()
        {
            Tracer.LogEntrance();

            // The list is rebuilt from every entry and appended in order. A computer reached
            // through two entries appears twice.
            this._targetComputers = new List<ADComputer>();
            foreach (var directoryEntry in this._targetDirectoryEntries ?? Enumerable.Empty<DirectoryEntry>())
            {
                this._targetComputers.AddRange(
                    GetCaltafenADComputerCommand.GetComputersFromDirectoryEntry(
                        directoryEntry,
                        this.Recurse,
                        this._customPropertyFile));
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="powerShellParameterName">Name of the power shell parameter.</param>
        /// <returns></returns>
        private static string GetResult(IEnumerable<string> items, string powerShellParameterName)
        {
            // The format supplies the outer quotes and the join supplies the inner ones. For
            // example, a and b become 'a', 'b', and no items give ''.
            string names = string.Join(@"', '", items.Select(EscapeSingleQuotes).ToArray());
            string result = String.Format(
                CultureInfo.InvariantCulture,
                @"{0} -{1}:'{2}'",
                GetComputerCmdletName,
                powerShellParameterName,
                names);
            return result;
        }

        /// <summary>
        /// Escapes a value for use inside a single quoted PowerShell string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeSingleQuotes(string value)
        {
            // Inside a single-quoted PowerShell string, a quote is written as two quotes and
            // nothing else is interpreted. Null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
