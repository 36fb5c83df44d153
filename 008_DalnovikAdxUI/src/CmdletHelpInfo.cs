using System.Collections.Generic;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Parameter help is keyed by exact name using the default case-sensitive string comparer, so
    /// "Name" and "name" are different keys.
    /// </summary>
    public class CmdletHelpInfo
    {
        private readonly Dictionary<string, string> _parameterHelp = new Dictionary<string, string>();

        /// <summary>
        /// A help container for a PowerShell cmdlet. Contains information about the cmdlets decription
        /// as well as parameter details
        /// </summary>
        /// <param name="description"></param>
        public CmdletHelpInfo(string description)
        {
            this.Description = description;
        }

        /// <summary>
        /// The cmdlet description.
        /// </summary>
        public string Description { get; set; }


        /// <summary>
        /// Gets the <see cref="System.String" /> with the specified parameter name. Used to retrieve information about individual cmdlet parameters.
        /// </summary>
        /// <value>
        /// The parameter information.
        /// </value>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns></returns>
        public string this[string parameterName]
        {
            // Throws KeyNotFoundException for a name that was never set; check Contains first.
            get { return this._parameterHelp[parameterName]; }
            // Setting an existing name replaces its text instead of throwing.
            set { this._parameterHelp[parameterName] = value; }
        }

        /// <summary>
        /// Determines whether the specified name contains help info for a parameter by the name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>
        ///     <c>true</c> if the specified name contains help info for a parameter by the name, otherwise <c>false</c>.
        /// </returns>
        public bool Contains(string name)
        {
            return this._parameterHelp.ContainsKey(name);
        }
    }
}
