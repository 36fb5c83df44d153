using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI.PowerShellParser
{
	/// <summary>
	/// Cmdlet call represents a call to one PowerShell cmdlet.
	/// </summary>
	public class CmdletCall
	{
		private readonly List<Parameter> parameters = new List<Parameter>();

		/// <summary>
		/// Initializes a new CmdletCall object.
		/// </summary>
		/// <param name="name">Name of the cmdlet.</param>
		public CmdletCall(string name)
		{
			this.Name = name;
		}

		/// <summary>
		/// Gets the name of the cmdlet.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets the parameter list.
		/// </summary>
		/// <value>The parameter list.</value>
		public IEnumerable<Parameter> Parameters
		{
			get
			{
				return this.parameters;
			}
		}

		/// <summary>
		/// Gets the <see cref="Parameter"/> with the specified parameter name.
		/// </summary>
		public Parameter this[string parameterName]
		{
			get
			{
				// Finds the first match ignoring case, so "-Path" and "-path" resolve to the same
				// parameter; null when absent.
				return this.parameters.Find(delegate(Parameter c)
					{
						return string.Compare(c.Name, parameterName,
							StringComparison.OrdinalIgnoreCase) == 0;
					});
			}
		}

		/// <summary>
		/// Adds a new parameter.
		/// </summary>
		/// <param name="parameterName">Name of the parameter.</param>
		/// <param name="parameterValue">The parameter value. Can be  <c>null</c> for switch parameters.</param>
		public void AddParameter(string parameterName, string parameterValue)
		{
			this.parameters.Add(new Parameter(parameterName, parameterValue));
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		public override string ToString()
		{
			// Each part is followed by one space and the last is trimmed, so a call with no
			// parameters yields just the name, e.g. "Get-User".
			StringBuilder builder = new StringBuilder(this.Name);
			builder.Append(' ');
			foreach (Parameter parameter in this.parameters)
			{
				builder.Append(parameter);
				builder.Append(' ');
			}

			// remove last space
			builder.Length -= 1;
			return builder.ToString();
		}

		public bool HasSwitch(string switchName)
		{
			Parameter parameter = this[switchName];
			if (parameter == null)
			{
				return false;
			}

			// A parameter given with a value is not a switch, so "-Force:x" makes
			// HasSwitch("Force") false.
			return parameter.IsSwitch;
		}

		internal bool ParameterExists(string parameterName)
		{
			Parameter parameter = this[parameterName];
			return parameter != null;
		}

		public string GetParameterValue(string parameterName)
		{
			Parameter parameter = this[parameterName];
			// Null means either absent or a switch; use ParameterExists to tell them apart.
			string value = null;
			if (parameter != null)
			{
				value = parameter.Value;
			}
			return value;
		}
	}

	/// <summary>
	/// Parameter represents a PowerShell cmdlet parameter.
	/// </summary>
	public class Parameter
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Parameter"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		public Parameter(string name, string value)
		{
			this.Name = name;
			this.Value = value;
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public string Value { get; set; }

		public bool IsSwitch
		{
			get
			{
				// A null value marks a switch; an empty string is a value and prints as "-Name:".
				return this.Value == null;
			}
		}

		public override string ToString()
		{
			if (this.IsSwitch)
			{
				return "-" + this.Name;
			}
			// Invariant culture keeps the colon form stable, e.g. "-Path:C:\x".
			return string.Format(CultureInfo.InvariantCulture, "-{0}:{1}", this.Name, this.Value);
		}
	}

	/// <summary>
	/// Pipeline represents a chain of cmdlet calls separated by '|'.
	/// </summary>
	public class Pipeline
	{
		private readonly List<CmdletCall> pipeItems = new List<CmdletCall>();

		public CmdletCall this[int index]
		{
			get
			{
				return this.pipeItems[index];
			}
		}

		public void Add(CmdletCall call)
		{
			this.pipeItems.Add(call);
		}

		public override string ToString()
		{
			// Calls are joined by " | " and the final three characters are trimmed; an empty
			// pipeline makes Length negative and throws.
			StringBuilder builder = new StringBuilder();
			foreach (CmdletCall call in this.pipeItems)
			{
				builder.Append(call.ToString());
				builder.Append(" | ");
			}

			// remove last separator
			builder.Length -= 3;
			return builder.ToString();
		}
	}
}
