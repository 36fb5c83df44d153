/*
 * Lists the SQL Server instances that SMO enumeration finds, turning each result row that has a
 * name into a DatabaseServerInstance, and lists the database names on a chosen instance. Both
 * methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dalnovik.Diagnostics;
using Microsoft.SqlServer.Management.Smo;

namespace Dalnovik.DatabaseInstaller
{
	class SqlServerBrowser
	{
		/// <summary>
		/// Gets the database server instances.
		/// </summary>
		/// <param name="localOnly">if set to <c>true</c> [local only].</param>
		/// <returns></returns>
		public static List<DatabaseServerInstance> GetDatabaseServerInstances(bool localOnly)
		{
			Tracer.LogEntrance(localOnly);

			var retVal = new List<DatabaseServerInstance>();

			DataTable dt = SmoApplication.EnumAvailableSqlServers(localOnly);
			string serverName;
			string version;
			bool isClustered;
			foreach (DataRow row in dt.Rows)
			{
				// Rows whose Name is null, DBNull or empty are skipped, because DeNullify turns
				// missing values into empty strings so that one check covers all three cases.
				serverName = DeNullify(row["Name"]);
				if (!String.IsNullOrEmpty(serverName))
				{
					version = DeNullify(row["Version"]);
					isClustered = (bool)row["IsClustered"];

					retVal.Add(new DatabaseServerInstance(serverName, version, isClustered));
				}
			}

			Tracer.LogExit(retVal);
			return retVal;
		}

		private static string DeNullify(Object value)
		{
			if (value == null || value is DBNull)
				return String.Empty;
			else
				return value.ToString();
		}

		/// <summary>
		/// Gets the databases.
		/// </summary>
		/// <param name="serverInstanceName">Name of the server instance.</param>
		/// <returns></returns>
		public static IEnumerable<String> GetDatabases(String serverInstanceName)
		{
			var retVal = new List<String>();

			// A null or empty instance name returns an empty list without connecting to any
			// server.
			if (!String.IsNullOrEmpty(serverInstanceName))
			{
				Server dbServer = new Server(serverInstanceName);
				foreach (Database database in dbServer.Databases)
				{
					retVal.Add(database.Name);
				}
			}

			return retVal;
		}
	}
}
