using System;
using System.ComponentModel;
using System.Globalization;
using System.Management.Automation;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Holds the current value of one parameter and renders it for the command line.
    /// </summary>
    public class ParameterInstance : INotifyPropertyChanged
    {
        private readonly ParameterDefinition _parameterDefinition;
        private object _parameterValue;

        public ParameterInstance(ParameterDefinition parameterDefinition, PowerShellParser.Parameter parameter)
        {
            _parameterDefinition = parameterDefinition;
            // Values from a parsed command line are converted according to the parameter type; see
            // ParseValue.
            _parameterValue = ParseValue(parameter);
        }

        public ParameterInstance(ParameterDefinition parameterDefinition)
        {
            _parameterDefinition = parameterDefinition;
            // Starts at the default, so the parameter adds nothing to the command line until it is
            // changed.
            _parameterValue = parameterDefinition.DefaultValue;
        }

        #region PUBLIC properties

        public bool Visible { get { return _parameterDefinition.Visible; } }

        public int TabIndex { get { return _parameterDefinition.TabIndex; } }

        /// <summary>
        /// Gets the label of the commands parameter.
        /// </summary>
        public string Label { get { return _parameterDefinition.Label; } }

        /// <summary>
        /// Gets the help description of the commands parameter.
        /// </summary>
        public string Help { get { return _parameterDefinition.HelpText; } }

        /// <summary>
        /// Gets the name of the commands parameter.
        /// </summary>
        public string Name { get { return _parameterDefinition.Name; } }

        /// <summary>
        /// Gets the type of the parameter value
        /// </summary>
        public Type ParameterType { get { return _parameterDefinition.ParameterType; } }

        /// <summary>
        /// Gets a bool value indicating whether the current value of the parameter is the same as its default value.
        /// </summary>
        public bool IsCurrentValueDefault { get { return ParameterValue == _parameterDefinition.DefaultValue; } }

        /// <summary>
        /// Return a bool value indicating whether this parameter is mandatory.
        /// </summary>
        public bool IsMandatory { get { return _parameterDefinition.IsMandatory; } }

        /// <summary>
        /// Gets or sets the currently selected value for the parameter.
        /// </summary>
        /// <seealso cref="ParameterInstance.ParameterValue"/>
        public object ParameterValue
        {
            get { return _parameterValue; }
            set
            {
                // Equal values, including two nulls, raise no event, so the command line is not
                // rebuilt needlessly.
                if ((_parameterValue == null && value == null) || (_parameterValue != null && value != null && _parameterValue.Equals(value))) return;
                _parameterValue = value;
                OnValueChanged();
            }
        }

        #endregion PUBLIC properties

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Members

        #region PRIVATE methods

        private void OnValueChanged()
        {
            // CommandInstance rebuilds its command line on any change of this instance.
            var h = PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs("ParameterValue"));
        }

        /// <summary>
        /// Generates a PowerShell commandline represented by this instance
        /// </summary>
        /// <returns>A new string in the following format " -ParameterName:Value"</returns>
        public override string ToString()
        {
            // Defaults are left out, so the command line lists only what was changed.
            if (ValuesAreEqual(_parameterValue, _parameterDefinition.DefaultValue))
            {
                return string.Empty;
            }
            return _parameterDefinition.ToString(ParameterValue);
        }

        /// <summary>
        /// Check if the supplied values is the same as the specified defaultvalue, OR if they evaluate to the same string.
        /// </summary>
        private bool ValuesAreEqual(object value, object defaultValue)
        {
            // Null equals only a null default.
            if (value == null) return (defaultValue == null);
            if (defaultValue == null) return false;
            if (defaultValue is SwitchParameter)
            {
                // Switch defaults compare by truth value, whether the current value is a bool or a
                // SwitchParameter.
                var b = (bool)(SwitchParameter)defaultValue;
                if (value is SwitchParameter) return (b == (SwitchParameter)value);
                return (b == (bool)value);
            }
            // Differing types are converted to the parameter type first, e.g. a string "5" against
            // an int default of 5 counts as equal.
            if (value.GetType() != defaultValue.GetType()) value = ConvertToParameterType(value);
            return value.Equals(defaultValue);
        }

        private object ConvertToParameterType(object value)
        {
            var type = _parameterDefinition.ParameterType;
            var converter = new ConvertThroughString();
            return converter.ConvertFrom(value, type, CultureInfo.InvariantCulture, true);
        }

        /// <summary>
        /// Checks the parameter type and returns its value properly casted.
        /// </summary>
        private object ParseValue(PowerShellParser.Parameter parameter)
        {
            Tracer.LogEntrance(parameter);
            object value = null;
            // A switch that is present is always true. Int parsing throws FormatException on
            // non-numeric text. Arrays are split on commas without trimming, so "a, b" gives "a"
            // and " b". Unsupported types leave null.
            if (parameter.IsSwitch) value = true;
            else if (ParameterType == typeof(int)) value = Int32.Parse(parameter.Value, CultureInfo.InvariantCulture);
            else if (ParameterType == typeof(string)) value = parameter.Value;
            else if (ParameterType == typeof(string[])) value = parameter.Value.Split(',');
            else Tracer.Log("Parameter is of an unsupported data type");
            Tracer.LogExit(value);
            return value;
        }

        #endregion PRIVATE methods
    }
}
