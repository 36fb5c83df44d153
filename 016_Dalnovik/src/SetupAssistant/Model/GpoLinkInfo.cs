using System;
using System.Globalization;

using Dalnovik.GroupPolicy;

namespace Dalnovik.SetupAssistant.Model
{
	public class GpoLinkInfo
	{
		private readonly GroupPolicyLink _link;

		public GpoLinkInfo(GroupPolicyLink link)
		{
			Dalnovik.Diagnostics.Tracer.LogEntrance(Dalnovik.Diagnostics.LogLevels.Verbose, link);
			_link = link;
			Dalnovik.Diagnostics.Tracer.LogExit(Dalnovik.Diagnostics.LogLevels.Verbose);
		}

		/// <summary>
		/// Gets a value describing the link type of the path.
		/// </summary>
		/// <value>
		/// The type of the link.
		/// </value>
		public LinkType LinkType { get { return _link.LinkType; } }

		/// <summary>
		/// Returns a GpLinkInfo in DNS notation.
		/// </summary>
		public override string ToString()
		{
			string prefix;
			string suffix;

			prefix = suffix = string.Empty;

			string[] parts = _link.DistinguishedName.Split(',');
			foreach (string part in parts)
			{
				// Parts that do not split into exactly two pieces, like a value containing '=',
				// are skipped; commas escaped inside a value still split the name.
				string[] cmp = part.Split('=');
				if (cmp.Length == 2)
				{
					string lc = cmp[0].Trim().ToUpper(CultureInfo.InvariantCulture);
					string val = cmp[1].Trim();

					if (lc == "DC")
					{
						suffix = string.IsNullOrEmpty(suffix) ? val : string.Format(CultureInfo.InvariantCulture, "{0}.{1}", suffix, val);
					}
					else if (string.Compare(lc, "OU", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// Prepending reverses the DN order, which lists innermost OUs first, so
						// the output runs outermost to innermost.
						prefix = ", " + val + prefix;
					}
				}
			}

			prefix = suffix + prefix;
			return prefix;
		}
	}
}
