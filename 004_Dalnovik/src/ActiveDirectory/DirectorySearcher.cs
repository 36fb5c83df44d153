/*
 * Reads Active Directory objects over LDAP with System.DirectoryServices.Protocols. Each public
 * method checks its arguments, wraps the DN in NameDistinguished and hands off to the private Find
 * iterator. Overloads without a connection open one through LdapConnectionHelper.NewConnection and
 * dispose it after the results are materialized. Single-object lookups search the base object with
 * a page size of 1 and return null when it is missing. Multi-object searches require a filter, use
 * one-level or subtree scope with pages of 1000, and throw if the root is missing. Find follows
 * the server's paging cookie, held in PagedSearchState, until the result set is exhausted.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.ActiveDirectory
{
	public static class DirectorySearcher
	{
		/// <summary>
		/// Opens its own connection for the DN, or for domainOrDc when given, so the caller needs
		/// no connection; a missing object yields null rather than an exception.
		/// </summary>
		public static SearchResultEntry FindDirectoryObject(string objectDistinguishedName,
			IEnumerable<string> attributes = null,
			string domainOrDc = null,
			string filter = null,
			TimeSpan? timeout = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, objectDistinguishedName, attributes, domainOrDc, filter);
			if (string.IsNullOrEmpty(objectDistinguishedName))
			{
				throw new ArgumentNullException("objectDistinguishedName"); // intentionally no debug message
			}
			NameDistinguished dn = FormatDn(objectDistinguishedName);

			// get objects
			using (LdapConnection connection = LdapConnectionHelper.NewConnection(dn, domainOrDc))
			{
				// FirstOrDefault must run inside the using block: Find is a lazy iterator, so
				// enumerating it after disposal would send requests on a closed connection.
				SearchResultEntry result = Find(dn, attributes, filter, SearchScope.Base, connection,
					throwOnRootMissing: false, timeout: timeout, pageSize: 1).FirstOrDefault();
				return Tracer.LogExit(LogLevels.Verbose, result);
			}
		}

		public static SearchResultEntry FindDirectoryObject(LdapConnection connection,
			string objectDistinguishedName,
			IEnumerable<string> attributes = null,
			string filter = null,
			TimeSpan? timeout = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, connection, objectDistinguishedName, attributes, filter);
			if (string.IsNullOrEmpty(objectDistinguishedName))
			{
				throw new ArgumentNullException("objectDistinguishedName"); // intentionally no debug message
			}
			NameDistinguished dn = FormatDn(objectDistinguishedName);

			// get object
			SearchResultEntry result = Find(dn, attributes, filter, SearchScope.Base, connection, throwOnRootMissing: false, timeout: timeout, pageSize: 1).FirstOrDefault();
			return Tracer.LogExit(LogLevels.Verbose, result);
		}

		public static IList<SearchResultEntry> FindDirectoryObjects(string rootDistinguishedName,
			IEnumerable<string> attributes,
			string filter,
			bool recursive,
			string domainOrDc = null,
			TimeSpan? timeout = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, rootDistinguishedName, attributes, filter, recursive, domainOrDc);
			if (string.IsNullOrEmpty(rootDistinguishedName))
			{
				throw new ArgumentNullException("rootDistinguishedName"); // intentionally no debug message
			}
			NameDistinguished dn = FormatDn(rootDistinguishedName);

			if (string.IsNullOrEmpty(filter))
			{
				throw new ArgumentNullException("filter"); // intentionally no debug message
			}

			// Subtree returns the root and all its descendants; OneLevel returns only the root's
			// direct children.
			SearchScope scope = recursive ? SearchScope.Subtree : SearchScope.OneLevel;

			// get objects
			using (LdapConnection connection = LdapConnectionHelper.NewConnection(dn, domainOrDc))
			{
				// ToList drains every page while the connection is still open; throwOnRootMissing
				// turns a missing root into an error instead of an empty list.
				List<SearchResultEntry> results = Find(dn, attributes, filter, scope,
					connection, throwOnRootMissing: true, timeout: timeout, pageSize: 1000).ToList();
				return Tracer.LogExit(LogLevels.Verbose, results);
			}
		}

		public static IList<SearchResultEntry> FindDirectoryObjects(LdapConnection connection,
			string rootDistinguishedName,
			IEnumerable<string> attributes,
			string filter,
			bool recursive,
			TimeSpan? timeout = null)
		{
			Tracer.LogEntrance(LogLevels.Verbose, connection, rootDistinguishedName, attributes, filter, recursive);
			if (connection == null)
			{
				throw new ArgumentNullException("connection"); // intentionally no debug message
			}
			if (string.IsNullOrEmpty(rootDistinguishedName))
			{
				throw new ArgumentNullException("rootDistinguishedName"); // intentionally no debug message
			}
			NameDistinguished dn = FormatDn(rootDistinguishedName);

			if (string.IsNullOrEmpty(filter))
			{
				throw new ArgumentNullException("filter"); // intentionally no debug message
			}

			SearchScope scope = recursive ? SearchScope.Subtree : SearchScope.OneLevel;

			// get objects
			List<SearchResultEntry> results = Find(dn, attributes, filter, scope,
				connection, throwOnRootMissing: true, timeout: timeout, pageSize: 1000).ToList();
			return Tracer.LogExit(LogLevels.Verbose, results);
		}

		private static NameDistinguished FormatDn(string dn)
		{
			return new NameDistinguished(dn);
		}

		private static IEnumerable<SearchResultEntry> Find(NameDistinguished rootDn,
			IEnumerable<string> attributes, string filter,
			SearchScope scope, LdapConnection connection,
			bool throwOnRootMissing, TimeSpan? timeout = null, int pageSize = 1000)
		{
			PagedSearchState state = new PagedSearchState();
			// A null attribute list becomes an empty array, which LDAP treats as a request for all
			// user attributes.
			string[] attributeArray = attributes == null ? new string[0] : attributes.ToArray();
			// state starts with a null cookie, so the first pass always sends a request, and the
			// loop ends once the server returns an empty cookie; for example, 2500 matches at page
			// size 1000 take three requests, and the third returns an empty cookie.
			while (!state.IsCompleted)
			{
				// create available parameters
				SearchRequest searchRequest = new SearchRequest(rootDn.Value, filter, scope, attributeArray);

				// need to include dacl to be able to set it properly
				// see http://social.technet.microsoft.com/Forums/windowsserver/en-US/578f1af6-8146-4db6-9e8c-265efe34d2f2/adding-a-user-to-adam-security-descriptor?forum=winserverDS
				searchRequest.Controls.Add(new SearchOptionsControl(SearchOption.DomainScope));
				// The cookie from the previous page tells the server where to resume; null on the
				// first pass starts from the beginning.
				searchRequest.Controls.Add(new PageResultRequestControl(pageSize) { Cookie = state.Cookie });
				searchRequest.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl)); // this is the right dacl value, confirmed with various references (AD Resource Kit, RFC...)

				// send
				SearchResponse searchResponse;
				try
				{
					searchResponse = (SearchResponse)(timeout == null
						? connection.SendRequest(searchRequest)
						: connection.SendRequest(searchRequest, timeout.Value));
				}
				catch (DirectoryOperationException ex)
				{
					// When throwOnRootMissing is false, a missing base object ends the enumeration
					// with no entries, which is how FindDirectoryObject comes to return null.
					if (ex.Response.ResultCode == ResultCode.NoSuchObject && !throwOnRootMissing)
					{
						Tracer.Log(LogLevels.Verbose, "No such object exists");
						break;
					}
					Tracer.Log(ex);
					throw;
				}

				// Covers failures reported in the response rather than thrown, and applies the
				// same missing-object rule.
				if (searchResponse.ResultCode != ResultCode.Success)
				{
					Tracer.Log("Ldap search failed: '{0}' ({1})", searchResponse.ErrorMessage, searchResponse.ResultCode);
					if (searchResponse.ResultCode == ResultCode.NoSuchObject && !throwOnRootMissing)
					{
						break;
					}
					throw new LdapException((int)searchResponse.ResultCode, searchResponse.ErrorMessage);
				}

				// process results
				foreach (SearchResultEntry entry in from SearchResultEntry entry in searchResponse.Entries select entry)
				{
					// Entries stream out page by page; the next page is requested only if the
					// caller keeps enumerating past this one.
					yield return entry;
				}

				// load next page (if any)
				state.Cookie = ((PageResultResponseControl)searchResponse.Controls[0]).Cookie;
			}
		}

		private struct PagedSearchState
		{
			public byte[] Cookie { get; set; }

			/// <summary>
			/// Null means no page has been fetched yet; only an empty, non-null cookie marks the
			/// end.
			/// </summary>
			public bool IsCompleted => Cookie != null && Cookie.Length == 0;
		}
	}
}
