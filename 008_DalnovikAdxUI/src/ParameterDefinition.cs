/*
 * Describes one cmdlet parameter (its name, type, default and display settings) and renders a
 * value for it as PowerShell command-line text. ToString(object) picks a format from the parameter
 * type. String values go through QuoteAndEscapeString, which escapes a value only when it already
 * needs quoting. The path flag widens the set of characters that get escaped.
 */
using System;
using System.Globalization;
using System.Management.Automation;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Representation of a cmdlet parameter definition
    /// </summary>
    public sealed class ParameterDefinition
    {
        /// <summary>
        /// A string holding any of these characters is wrapped in double quotes, and escaping is
        /// considered only for such strings.
        /// </summary>
        private static readonly char[] charactersThatNeedsQuoting = new char[] { ' ', '\"', '`', '\'', ';', ':' };
        /// <summary>
        /// Escape set for non-path values. Both of its characters also trigger quoting, so an
        /// unquoted value never holds one of them.
        /// </summary>
        private static readonly char[] charactersThatNeedsEscaping = new char[] { '\"', '`' };
        /// <summary>
        /// The path set adds '$', which does not trigger quoting. A path like a$b with no other
        /// trigger is therefore returned unquoted and unescaped.
        /// </summary>
        private static readonly char[] charactersThatNeedsEscapingPath = new char[] { '"', '`', '$' };

        #region PUBLIC properties

        public string HelpText { get; private set; }

        public int TabIndex { get; private set; }

        public bool Visible { get; private set; }

        public bool IsPath { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Label is the only property with a public setter; all others are fixed at construction.
        /// </summary>
        public string Label { get; set; }

        public Type ParameterType { get; private set; }

        public object DefaultValue { get; private set; }

        public bool IsMandatory { get; private set; }

        #endregion PUBLIC properties

        #region PUBLIC methods

        public ParameterDefinition(string name, string label, Type type, object defaultValue, bool isMandatory, string helpText, int tabIndex, bool visible, bool isPath)
        {
            Name = name;
            ParameterType = type;
            DefaultValue = defaultValue;
            HelpText = helpText;
            TabIndex = tabIndex;
            Visible = visible;
            IsPath = isPath;
            IsMandatory = isMandatory;
            Label = label;
        }

        /// <summary>
        /// Renders the default with a " (def)" marker. For example, an int default 5 on Count gives
        /// " -Count:5 (def)", and a null default gives just " (def)".
        /// </summary>
        public override string ToString()
        {
            return ToString(DefaultValue) + " (def)";
        }

        /// <summary>
        /// Generates a PowerShell commandline of the specified value
        /// </summary>
        /// <param name="value">The value to use to generate the PowerShell commandline</param>
        /// <returns>A new string in the following format " -ParameterName:Value"</returns>
        public string ToString(object value)
        {
            string commandline = string.Empty;
            // A null value yields an empty string, so the parameter is left out of the command
            // line.
            if (value != null)
            {
                if (ParameterType == typeof(String[]))
                {
                    // Parameter is multivalue, comma separate them
                    var list = (string[])((string[])value).Clone();
                    for (int index = 0; index < list.Length; index++)
                    {
                        list[index] = QuoteAndEscapeString(list[index]);
                    }
                    // Items are quoted one by one on a copy of the array, so the caller's array is
                    // left untouched. For example, {"a b", "c"} on Names gives ' -Names:"a b",c'.
                    commandline = string.Format(CultureInfo.InvariantCulture, " -{0}:{1}", Name, String.Join(",", list));
                }
                else if (ParameterType == typeof(SwitchParameter))
                {
                    // Parameter is switch, only add it if it is true
                    bool switchValue = value is bool ? (bool)value : ((SwitchParameter)value);
                    // Accepts either a bool or a SwitchParameter. A false value leaves the text
                    // empty, so the switch is omitted.
                    if (switchValue) commandline = " -" + Name;
                }
                else if (ParameterType == typeof(string))
                {
                    string currentValue = QuoteAndEscapeString((string)value);
                    commandline = string.Format(CultureInfo.InvariantCulture, " -{0}:{1}", Name, currentValue);
                }
                else
                {
                    // Other types use their default formatting under the invariant culture. For
                    // example, int 5 gives " -Count:5".
                    commandline = string.Format(CultureInfo.InvariantCulture, " -{0}:{1}", Name, value);
                }
            }

            return commandline;
        }


        /// <summary>
        /// The value say "x" has a space and a quote, so it is quoted. Its quotes are doubled
        /// first, giving say ""x"", and the result is then wrapped as "say ""x""".
        /// </summary>
        private string QuoteAndEscapeString(string strValue)
        {
            if (NeedsQuoting(strValue))
            {
                if (NeedsEscaping(strValue)) strValue = EscapeString(strValue);
                strValue = QuoteString(strValue);
            }

            return strValue;
        }

        private string QuoteString(string currentValue)
        {
            return '\"' + currentValue + '\"';
        }

        #endregion PUBLIC methods

        #region PRIVATE methods

        private bool NeedsQuoting(string strValue)
        {
            return (strValue.IndexOfAny(charactersThatNeedsQuoting) != -1);
        }

        private bool NeedsEscaping(string parameter)
        {
            char[] charactersToEscape = IsPath ? charactersThatNeedsEscapingPath : charactersThatNeedsEscaping;

            return (parameter.IndexOfAny(charactersToEscape) != -1);
        }

        /// <summary>
        /// Quotes are doubled and backticks doubled before '$' gets its backtick prefix. If the
        /// order were reversed, the backtick added for '$' would itself be doubled.
        /// </summary>
        private string EscapeString(string parameter)
        {
            string escapedString = parameter.Replace("\"", "\"\"").Replace("`", "``");
            if (IsPath) escapedString = escapedString.Replace("$", "`$");
            return escapedString;
        }
        #endregion PRIVATE methods
    }
}
