/*
 * Creates, modifies and deletes Active Directory objects over LDAP. Each operation has two
 * overloads. One validates its arguments and sends a single request on a caller-supplied
 * connection. The other opens a connection with LdapConnectionHelper.NewConnection, delegates to
 * the first and then disposes the connection. AttributeUpdate values become protocol attributes
 * through ToDirectoryAttributeAdd or ToDirectoryAttributeModification, and any that convert to
 * null are left out of the request. A non-Success result code is raised as an LdapException.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Dalnovik.Identity;

namespace Dalnovik.ActiveDirectory
{
	public class DirectoryWriter
	{
		public static void Add(LdapConnection connection,
			NameDistinguished dn,
			string category,
			IEnumerable<AttributeUpdate> attributeUpdates,
			NameDns gcReferalOverride = null)
		{
			Diagnostics.Tracer.LogEntrance(connection, dn, category, attributeUpdates, gcReferalOverride);
			if (connection == null)
			{
				throw new ArgumentNullException("connection", "The parameter 'connection' must have a value."); // intentionally no debug message
			}
			if (dn == null)
			{
				throw new ArgumentNullException("dn", "The parameter 'dn' must have a value."); // intentionally no debug message
			}
			if (string.IsNullOrEmpty(category))
			{
				throw new ArgumentNullException("category", "The parameter 'category' must have a value."); // intentionally no debug message
			}

			// objectClass comes first, built from category; because category was already checked
			// non-empty, ToDirectoryAttributeAdd never drops it.
			List<AttributeUpdate> attributesToAdd = new List<AttributeUpdate> { new AttributeUpdate("objectClass", category) };
			if (attributeUpdates != null)
			{
				attributesToAdd.AddRange(attributeUpdates);
			}

			// build request
			DirectoryAttribute[] attributes = attributesToAdd.
				Select(a => a.ToDirectoryAttributeAdd()).
				Where(a => a != null).
				ToArray();
			// Updates holding an empty string, a null byte array or an empty string array
			// converted to null and were filtered out above, so those attributes are simply absent
			// from the new object.
			AddRequest request = new AddRequest(dn.Value, attributes);
			if (gcReferalOverride != null)
			{
				// When an override is given, its value is attached to the request in a
				// VerifyNameControl.
				request.Controls.Add(new VerifyNameControl(gcReferalOverride.Value));
			}

			// send request
			DirectoryResponse response = connection.SendRequest(request);

			// check response
			if (response.ResultCode != ResultCode.Success)
			{
				// Any result other than Success surfaces as an LdapException carrying the server's
				// code and message.
				throw new LdapException((int)response.ResultCode, response.ErrorMessage);
			}
			Diagnostics.Tracer.LogExit();
		}

		public static void Add(NameDistinguished dn,
			string category,
			IEnumerable<AttributeUpdate> attributeUpdates,
			NameDns domainOrDc = null,
			NameDns gcReferalOverride = null)
		{
			Diagnostics.Tracer.LogEntrance(dn, category, attributeUpdates, gcReferalOverride);

			// The connection is built from the DN or domainOrDc and is disposed whether the add
			// finishes or throws.
			using (LdapConnection connection = LdapConnectionHelper.NewConnection(dn, domainOrDc))
			{
				Add(connection, dn, category, attributeUpdates, gcReferalOverride);
			}
			Diagnostics.Tracer.LogExit();
		}

		public static void Update(LdapConnection connection,
			NameDistinguished dn,
			IEnumerable<AttributeUpdate> attributesToUpdate,
			NameDns gcReferalOverride = null)
		{
			Diagnostics.Tracer.LogEntrance(connection, dn, attributesToUpdate, gcReferalOverride);
			if (connection == null)
			{
				throw new ArgumentNullException("connection", "The parameter 'connection' must have a value."); // intentionally no debug message
			}
			if (dn == null)
			{
				throw new ArgumentNullException("dn", "The parameter dn must have a value."); // intentionally no debug message
			}
			// A null or empty update list returns without contacting the server. Otherwise each
			// update becomes a Replace modification, and those that convert to null are dropped;
			// for example, setting "description" to "" is removed, which leaves that attribute
			// unchanged.
			if (attributesToUpdate != null && attributesToUpdate.Any())
			{
				// convert changes to native type
				DirectoryAttributeModification[] modifications = attributesToUpdate.
					Select(attributeToUpdate => attributeToUpdate.ToDirectoryAttributeModification()).
					Where(modification => modification != null).
					ToArray();

				// build request
				ModifyRequest request = new ModifyRequest(dn.Value, modifications);
				if (gcReferalOverride != null)
				{
					request.Controls.Add(new VerifyNameControl(gcReferalOverride.Value));
				}

				// send request
				DirectoryResponse response = connection.SendRequest(request);

				// check response
				if (response.ResultCode != ResultCode.Success)
				{
					throw new LdapException((int)response.ResultCode, response.ErrorMessage);
				}
			}
			Diagnostics.Tracer.LogExit();
		}

		public static void Update(NameDistinguished dn,
			IEnumerable<AttributeUpdate> attributeUpdates,
			NameDns domainOrDc = null,
			NameDns gcReferalOverride = null)
		{
			Diagnostics.Tracer.LogEntrance(dn, attributeUpdates, domainOrDc, gcReferalOverride);

			using (LdapConnection connection = LdapConnectionHelper.NewConnection(dn, domainOrDc))
			{
				Update(connection, dn, attributeUpdates, gcReferalOverride);
			}
			Diagnostics.Tracer.LogExit();
		}

		/// <summary>
		/// Looks the object up first on the same connection with an empty attribute list; a missing
		/// object makes FindDirectoryObject return null, so deleting an absent DN does nothing and
		/// raises no error.
		/// </summary>
		public static void Delete(LdapConnection connection,
			NameDistinguished dn)
		{
			Diagnostics.Tracer.LogEntrance(dn);
			if (connection == null)
			{
				throw new ArgumentNullException("connection", "The parameter 'connection' must have a value."); // intentionally no debug message
			}
			if (dn == null)
			{
				throw new ArgumentNullException("dn", "The parameter dn must have a value."); // intentionally no debug message
			}

			// determine if object exists
			if (DirectorySearcher.FindDirectoryObject(connection, dn.Value, new string[0]) != null)
			{
				// build request
				DeleteRequest request = new DeleteRequest(dn.Value);
				// TreeDeleteControl removes the object together with its whole subtree of children
				// in one request.
				request.Controls.Add(new TreeDeleteControl());

				// send request
				DirectoryResponse response = connection.SendRequest(request);

				// check response
				if (response.ResultCode != ResultCode.Success)
				{
					throw new LdapException((int)response.ResultCode, response.ErrorMessage);
				}
			}
			Diagnostics.Tracer.LogExit();
		}

		public static void Delete(NameDistinguished dn,
			NameDns domainOrDc = null)
		{
			Diagnostics.Tracer.LogEntrance(dn);

			using (LdapConnection connection = LdapConnectionHelper.NewConnection(dn, domainOrDc))
			{
				Delete(connection, dn);
			}
			Diagnostics.Tracer.LogExit();
		}
	}
}
