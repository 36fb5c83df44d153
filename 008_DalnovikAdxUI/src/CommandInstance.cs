/*
 * Pairs a command definition with one parameter instance per defined parameter and keeps a
 * PowerShell command line for them current. Setting the definition, through a constructor or the
 * CommandDefinition setter, rebuilds the parameter list. Each value is seeded from a parsed cmdlet
 * call when that call names the parameter, and otherwise from the definition's default. The
 * command line is then rebuilt. Every parameter instance is subscribed to, so a value change
 * re-renders the line and raises PropertyChanged for it, which lets bound views follow edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Text;
using Dalnovik.Adx.UI.PowerShellParser;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Represents a specific instance of a command ready to execute
    /// </summary>
    public class CommandInstance : INotifyPropertyChanged
    {
        /// <summary>
        /// The exact property name raised whenever the command line text is replaced; listeners
        /// match on this string.
        /// </summary>
        private const string PowerShellCommanLinePropertyName = "PowerShellCommandLine";

        private CommandDefinition _commandDefinition;

        private IEnumerable<ParameterInstance> _parameterInstances;

        /// <summary>
        /// Cached text of the command name followed by each parameter's rendering. It is null only
        /// until first built, and LoadParameters fills it during construction.
        /// </summary>
        private string _powerShellCommandLine;

        #region PUBLIC methods

        /// <summary>
        /// Chains to the two-argument constructor with no cmdlet call, so every parameter starts at
        /// its definition's default.
        /// </summary>
        public CommandInstance(CommandDefinition commandDefinition)
            : this(commandDefinition, null)
        {
            Tracer.LogEntrance(commandDefinition);
            Tracer.LogExit();
        }

        /// <summary>
        /// Parameters named in cmdletCall take their parsed values; all others take their
        /// definition's default.
        /// </summary>
        public CommandInstance(CommandDefinition commandDefinition, CmdletCall cmdletCall)
        {
            Tracer.LogEntrance(commandDefinition, cmdletCall);
            SetCommandDefinition(commandDefinition, cmdletCall);
            Tracer.LogExit();
        }

        /// <summary>
        /// Reads and writes the flag on the held definition rather than keeping a copy here.
        /// </summary>
        public bool SupportsCustomComputerProperties
        {
            get { return _commandDefinition.SupportsCustomComputerProperties; }
            set { _commandDefinition.SupportsCustomComputerProperties = value; }
        }

        public bool IsAllowedToRunOutsideAdx { get { return _commandDefinition.IsAllowedToRunOutsideAdx; } }

        public String Help { get { return _commandDefinition.Help; } }

        #endregion PUBLIC methods

        #region PUBLIC properties

        public CommandDefinition CommandDefinition
        {
            get { return _commandDefinition; }
            // Replacing the definition discards all current parameter values and reloads defaults,
            // because no cmdlet call is passed.
            set { SetCommandDefinition(value, null); }
        }

        public string Name
        {
            get { return CommandDefinition.Name; }
        }

        public string DisplayName
        {
            get { return CommandDefinition.DisplayName; }
        }

        /// <summary>
        /// Returns the PowerShell commandline represented by this CommandInstance
        /// </summary>
        public string PowerShellCommandLine
        {
            get
            {
                // Builds the line on first read if it has not been built yet.
                if (_powerShellCommandLine == null)
                {
                    UpdatePowerShellCmdline();
                }
                return _powerShellCommandLine;
            }
            // Only UpdatePowerShellCmdline assigns this. Each assignment raises a notification,
            // even when the text is unchanged.
            private set
            {
                _powerShellCommandLine = value;
                OnPropertyChanged(PowerShellCommanLinePropertyName);
            }
        }

        public IEnumerable<ParameterInstance> ParameterInstances
        {
            get { return _parameterInstances; }
            set
            {
                _parameterInstances = value;
                OnPropertyChanged("ParameterInstances");
            }
        }

        #endregion PUBLIC properties

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Members

        #region PRIVATE methods

        /// <summary>
        /// The field is set before LoadParameters runs because the rebuild inside it reads Name
        /// through CommandDefinition.
        /// </summary>
        private void SetCommandDefinition(CommandDefinition aCommandDefinition, CmdletCall cmdletCall)
        {
            Tracer.LogEntrance(aCommandDefinition, cmdletCall);
            _commandDefinition = aCommandDefinition;
            LoadParameters(aCommandDefinition, cmdletCall);
            OnPropertyChanged("CommandDefinition");
            Tracer.LogExit();
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Concatenates the name with each ParameterInstance's ToString, which is empty when the
        /// value equals its default and otherwise " -Name:Value". For example, Get-Thing with an
        /// int Count changed to 5 gives "Get-Thing -Count:5".
        /// </summary>
        private void UpdatePowerShellCmdline()
        {
            Tracer.LogEntrance();
            var sb = new StringBuilder(Name);
            foreach (var parameter in ParameterInstances)
            {
                sb.Append(parameter);
            }
            PowerShellCommandLine = sb.ToString();
            Tracer.LogExit(sb.ToString());
        }

        /// <summary>
        /// Loads the parameters with their default values from the selected command definition.
        /// </summary>
        private void LoadParameters(CommandDefinition aCommandDefinition, CmdletCall cmdletCall)
        {
            Tracer.LogEntrance(aCommandDefinition, cmdletCall);
            try
            {
                var list = new List<ParameterInstance>();
                // One instance is created per definition, in definition order, and that order
                // becomes the order of parameters in the command line.
                foreach (var definition in aCommandDefinition.ParameterDefinitions)
                {
                    ParameterInstance instance;
                    // Lookup is by definition name, so a name absent from the call falls back to
                    // the default.
                    if (cmdletCall != null && cmdletCall.ParameterExists(definition.Name))
                    {
                        instance = new ParameterInstance(definition, cmdletCall[definition.Name]);
                    }
                    else
                    {
                        instance = new ParameterInstance(definition);
                    }
                    // Subscribing makes any value edit rebuild the whole command line.
                    instance.PropertyChanged += OnParameterChanged;
                    list.Add(instance);
                }
                // The list is wrapped read-only so callers cannot add or remove parameters. The
                // line is rebuilt only after the new list is assigned, because the rebuild
                // enumerates ParameterInstances.
                ParameterInstances = new System.Collections.ObjectModel.ReadOnlyCollection<ParameterInstance>(list);
                UpdatePowerShellCmdline();
            }
            catch (Exception e)
            {
                // Logs the exit together with the exception, then rethrows it unchanged, so
                // construction fails instead of returning a half-built instance.
                Tracer.LogExit(e);
                throw;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Ignores which parameter changed and re-renders every parameter.
        /// </summary>
        private void OnParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdatePowerShellCmdline();
        }
        #endregion PRIVATE methods

        public bool HasSwitch(string name)
        {
            // Checks the definition, not the current values: it returns true only when a parameter
            // of type SwitchParameter has this name, compared case-insensitively. For example,
            // "force" matches a switch named Force.
            return CommandDefinition.ParameterDefinitions.Where(p => p.ParameterType == typeof (SwitchParameter) && 
                                                                     String.Compare(p.Name,name,StringComparison.OrdinalIgnoreCase) == 0).Any();
        }
    }
}
