/*
 * Wraps a group policy object for the setup model, reading its path, display name and id straight
 * from it. It also collects the places where the policy is linked, added through AddLink and
 * AddLinks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Dalnovik.DependencyManagement;
using Dalnovik.GroupPolicy;

namespace Dalnovik.SetupAssistant.Model
{
	public class GpoInfo : NotifyObjectBase
	{
		private readonly GroupPolicyObject _gpo;
		private readonly List<GpoLinkInfo> _links;

		public GpoInfo(GroupPolicyObject gpo)
		{
			Dalnovik.Diagnostics.Tracer.LogEntrance(Dalnovik.Diagnostics.LogLevels.Verbose, gpo);
			_gpo = gpo;
			_links = new List<GpoLinkInfo>();
			Dalnovik.Diagnostics.Tracer.LogExit(Dalnovik.Diagnostics.LogLevels.Verbose);
		}

		public override string ToString()
		{
			// Formats as the name followed by the id in parentheses.
			return string.Format("{0} ({1})", Name, Guid);
		}

		public string Path { get { return _gpo.LdapPath; } }

		public string Name { get { return _gpo.DisplayName;} }

		public bool IsSelected { get; set; }

		public string Guid { get { return _gpo.Id.ToString(); } }

		public ReadOnlyCollection<GpoLinkInfo> Links
		{
			// Returns a read-only wrapper over the live list, so links added later show through
			// it.
			get { return _links.AsReadOnly(); }
		}

		public void AddLinks(IEnumerable<GpoLinkInfo> links)
		{
			_links.AddRange(links);
		}

		public void AddLink(GpoLinkInfo link)
		{
			_links.Add(link);
		}
	}
}
