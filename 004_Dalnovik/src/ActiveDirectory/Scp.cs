using System;
using System.Collections.Generic;

namespace Dalnovik.ActiveDirectory
{
	/// <summary>
	/// A serviceConnectionPoint object as <see cref="ScpFactory"/> reads and writes it. Bindings and
	/// keywords are "key=value" pairs; changes made to them are written back by
	/// <see cref="IScpFactory.Save"/>.
	/// </summary>
	public class Scp
	{
		public Scp(string distinguishedName, string computerDnsName, string domainControllerSource, int flags,
			Dictionary<string, string> bindings, Dictionary<string, string> keywords,
			string proxyAddress, string url, DateTime? whenCreated)
		{
			DistinguishedName = distinguishedName;
			ComputerDnsName = computerDnsName;
			DomainControllerSource = domainControllerSource;
			Flags = flags;
			Bindings = bindings;
			Keywords = keywords;
			ProxyAddress = proxyAddress;
			Url = url;
			WhenCreated = whenCreated;
		}

		/// <summary>
		/// Gets the distinguished name of the object.
		/// </summary>
		public string DistinguishedName { get; private set; }

		/// <summary>
		/// Gets the DNS name of the computer offering the service (serviceDNSName).
		/// </summary>
		public string ComputerDnsName { get; private set; }

		/// <summary>
		/// Gets the domain controller the object was read from or written to.
		/// </summary>
		public string DomainControllerSource { get; private set; }

		/// <summary>
		/// Gets the flags attribute.
		/// </summary>
		public int Flags { get; private set; }

		/// <summary>
		/// Gets the service binding information.
		/// </summary>
		public Dictionary<string, string> Bindings { get; private set; }

		/// <summary>
		/// Gets the keywords.
		/// </summary>
		public Dictionary<string, string> Keywords { get; private set; }

		/// <summary>
		/// Gets the proxy address.
		/// </summary>
		public string ProxyAddress { get; private set; }

		/// <summary>
		/// Gets the url.
		/// </summary>
		public string Url { get; private set; }

		/// <summary>
		/// Gets the creation time; null for an object not yet read from the directory.
		/// </summary>
		public DateTime? WhenCreated { get; private set; }

		public override string ToString()
		{
			return DistinguishedName;
		}
	}
}
