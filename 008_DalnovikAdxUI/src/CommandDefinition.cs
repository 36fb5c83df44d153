using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management.Automation;
using System.Resources;
using System.Reflection;

using Dalnovik.Diagnostics;
using Dalnovik.Reflection;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Defines a command
    /// </summary>
    public class CommandDefinition : INotifyPropertyChanged
    {
        private readonly Type _cmdletType;

        /// <summary>
        /// Read without a null check by Help and LoadParameters, so it must be non-null.
        /// </summary>
        private readonly CmdletHelpInfo _helpInfo;
        /// <summary>
        /// These stay null until LazyLoad, which fills them together with _parameterDefinitions.
        /// </summary>
        private bool? _isAllowedToRun;
        private bool? _isAllowedToRunOutsideAdx;
        private ReadOnlyCollection<ParameterDefinition> _parameterDefinitions;
        private string _stateMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandDefinition"/> class.
        /// </summary>
        /// <param name="cmdletType">The type of the cmdlet.</param>
        /// <param name="assemblyPath">The assembly path.</param>
        /// <param name="name">The verb-noun command name of the cmdlet.</param>
        /// <param name="displayName">The name of the cmdlet.</param>
        /// <param name="supportsMultipleSelection">If <see langword="true"/> the cmdlet supports multiple computer selections.</param>
        /// <param name="supportsUsers">If <see langword="true"/> the cmdlet supports users.</param>
        /// <param name="supportsCustomComputerProperties">If <see langword="true"/> the cmdlet supports custom computer properties.</param>
        /// <param name="helpInfo">The <see cref="CmdletHelpInfo"/> of the cmdlet.</param>
        /// <param name="snapIn">The name of the Powershell SnapIn</param>
        public CommandDefinition(Type cmdletType, string assemblyPath, string name, string displayName, bool supportsMultipleSelection, bool supportsUsers, bool supportsCustomComputerProperties, CmdletHelpInfo helpInfo, String snapIn)
        {
            Tracer.LogEntrance(cmdletType, assemblyPath, name, displayName, supportsMultipleSelection, supportsUsers, supportsCustomComputerProperties, helpInfo, snapIn);

            _cmdletType = cmdletType;
            _helpInfo = helpInfo;

            AssemblyPath = assemblyPath;
            Name = name;
            DisplayName = displayName;
            SupportsMultipleSelection = supportsMultipleSelection;
            SupportsUsers = supportsUsers;
            SupportsCustomComputerProperties = supportsCustomComputerProperties;
            SnapIn = snapIn;
            Tracer.LogExit();
        }

        /// <summary>
        /// Gets the reason why the command is not allowed to run.
        /// </summary>
        public string DisallowedReason
        {
            get;
            private set;
        }

        /// <summary>
        /// Get/Set the assembly path.
        /// </summary>
        public string AssemblyPath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the command.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the display name of the command.
        /// </summary>
        public string DisplayName
        {
            get;
            private set;
        }

        /// <summary>
        /// If <see langword="true"/> the command is allowed to run.
        /// </summary>
        public bool IsAllowedToRun
        {
            get
            {
                // Any of the three lazy getters runs LazyLoad once, and that run sets all three
                // values.
                if (!_isAllowedToRun.HasValue)
                {
                    LazyLoad();
                }

                return _isAllowedToRun.Value;
            }
        }

        public bool IsAllowedToRunOutsideAdx
        {
            get
            {
                if (!_isAllowedToRunOutsideAdx.HasValue)
                {
                    LazyLoad();
                }

                return _isAllowedToRunOutsideAdx.Value;
            }
        }

        /// <summary>
        /// If <see langword="true"/> the cmdlet supports multiple computer selection.
        /// </summary>
        public bool SupportsMultipleSelection
        {
            get;
            private set;
        }

        /// <summary>
        /// If <see langword="true"/> the cmdlet supports users.
        /// </summary>
        public bool SupportsUsers
        {
            get;
            private set;
        }

        /// <summary>
        /// If <see langword="true"/> the cmdlet supports custom computer properties.
        /// <remarks>A custom computer properties is a computer with none resolvable distinguished name so a domain controller could not be atutomatically located.</remarks>
        /// </summary>
        public bool SupportsCustomComputerProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the PowerShell SnapIn that the command requires to run.
        /// </summary>
        public String SnapIn
        {
            get;
            private set;
        }

        public string StateMessage
        {
            get
            {
                return _stateMessage;
            }
            set
            {
                if (value != _stateMessage)
                {
                    _stateMessage = value;
                    OnPropertyChanged("StateMessage");
                }
            }
        }

        public string Help
        {
            get
            {
                return _helpInfo.Description;
            }
        }

        /// <summary>
        /// Gets the parameter descriptors.
        /// </summary>
        public ReadOnlyCollection<ParameterDefinition> ParameterDefinitions
        {
            get
            {
                if (_parameterDefinitions == null)
                {
                    LazyLoad();
                }
                return _parameterDefinitions;
            }
        }

        private void LazyLoad()
        {
            Tracer.LogEntrance();
            // The instance supplies default parameter values and the run checks. The cmdlet type
            // needs a public parameterless constructor, or Activator throws.
            var command = Activator.CreateInstance(_cmdletType);
            _parameterDefinitions = new ReadOnlyCollection<ParameterDefinition>(LoadParameters(command));

            var computerCommand = command as ComputerCommandBase;
            if (null == computerCommand)
            {
                // A command not inheriting from ComputerCommandBase is always allowed to run
                _isAllowedToRun = true;
                _isAllowedToRunOutsideAdx = true;
            }
            else
            {
                string disallowedReason;
                _isAllowedToRun = computerCommand.CheckIsAllowedToRun(out disallowedReason);
                _isAllowedToRunOutsideAdx = computerCommand.IsAllowedToRunOutsideAdx;
                // Set only for ComputerCommandBase commands; for other commands it stays null.
                DisallowedReason = disallowedReason;
            }
            Tracer.LogExit();
        }

        private List<ParameterDefinition> LoadParameters(object command)
        {
            Tracer.LogEntrance(command);
            var returnValue = new List<ParameterDefinition>();
            // Seeded with the window's reserved letters so that parameter access keys avoid them.
            // The list is fresh per command, so letters are unique only within one command.
            var usedChars = new List<string>();
            usedChars.AddRange(ExecutionController.LabelChars);
            // Tab indexes run BaseTabIndex+1, +2, … in property order; hidden parameters also use
            // one.
            var nextTabIndex = ExecutionController.BaseTabIndex;

            var adxAss = _cmdletType.Assembly;
            // For example, assembly "X" gives the base name "X.Resources.LocalizedStrings".
            var resourceName = adxAss.GetName().Name + ".Resources.LocalizedStrings";
            var resMgr = new ResourceManager(resourceName, adxAss);

            foreach (var info in _cmdletType.GetProperties())
            {
                // Only properties with ParameterAttribute become parameters. Without
                // AdxUIAttribute a parameter is visible and labelled with its property name.
                var par = (ParameterAttribute)ReflectionHelper.GetAttribute(info, typeof(ParameterAttribute));
                if (par != null)
                {
                    var ui = (AdxUIAttribute)ReflectionHelper.GetAttribute(info, typeof(AdxUIAttribute));

                    var name = info.Name;
                    var isUiVisible = true;
                    if (ui != null)
                    {
                        isUiVisible = ui.Visible;
                        if (isUiVisible && !string.IsNullOrEmpty(ui.ResourceId))
                        {
                            // A missing or empty resource string falls back to the property name.
                            var resName = resMgr.GetString(ui.ResourceId);
                            if (!string.IsNullOrEmpty(resName))
                            {
                                name = resName;
                            }
                        }
                    }

                    var value = info.GetValue(command, null);
                    var isPath = IsPath(info);
                    var help = string.Empty;
                    var isMandatory = par.Mandatory;
                    // Help is keyed by the property name, not by the localized label.
                    if (_helpInfo.Contains(info.Name))
                    {
                        help = _helpInfo[info.Name];
                    }

                    // Hidden parameters get no access key and reserve no letter.
                    if (isUiVisible)
                    {
                        name = GetLabel(name, usedChars);
                    }
                    var param = new ParameterDefinition(info.Name, name, info.PropertyType, value, isMandatory, help, ++nextTabIndex, isUiVisible, isPath);
                    returnValue.Add(param);
                }
            }

            Tracer.LogExit(returnValue);
            return returnValue;
        }

        private static bool IsPath(PropertyInfo property)
        {
            var pathArtribute = (AdxPathAttribute)ReflectionHelper.GetAttribute(property, typeof(AdxPathAttribute));
            return null != pathArtribute;
        }

        /// <summary>
        /// Puts "_" before the first character whose uppercase form is not yet used, and reserves
        /// that form. With "N" used, "Name" becomes "N_ame". If every character is used, or the
        /// name is empty, the underscore goes first and nothing is reserved.
        /// </summary>
        private static string GetLabel(string name, ICollection<string> usedChars)
        {
            Tracer.LogEntrance(name, usedChars);
            var labelCharPos = 0;
            for (var charPos = 0; charPos < name.Length; ++charPos)
            {
                if (!usedChars.Contains(name[charPos].ToString().ToUpperInvariant()))
                {
                    usedChars.Add(name[charPos].ToString().ToUpperInvariant());
                    labelCharPos = charPos;
                    break;
                }
            }

            var returnValue = name.Insert(labelCharPos, "_");
            Tracer.LogExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Lists that show the object display DisplayName.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
