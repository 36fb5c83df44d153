/*
 * Extension methods that classify a DirectoryEntry by comparing its schema class name with the
 * directory's class names: computer, group, domainDNS, organizationalUnit and container. They also
 * read the name property. Every method traces its entry and exit at verbose level and returns the
 * traced value. Lookup failures are logged rather than thrown, so a null or unreadable entry gives
 * false from the predicates and null from NameProperty.
 */
using System;
using System.DirectoryServices;
using System.Security.Permissions;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx
{
    /// <summary>
    /// The class demands unrestricted browse permission on directory services before its members
    /// run.
    /// </summary>
    [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true, PermissionAccess = DirectoryServicesPermissionAccess.Browse)]
    public static class DirectoryEntryExtensions
    {
        public static bool IsComputer(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            var result = GetObjectSchemaName(entry) == "computer";

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        public static bool IsGroup(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            var result = GetObjectSchemaName(entry) == "group";

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        public static bool IsContainer(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            // Domains and organizational units also count as containers, so this can read the
            // schema name up to three times for one entry.
            var result = IsDomain(entry) || IsOrganizationalUnit(entry) || GetObjectSchemaName(entry) == "container";

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        public static bool IsDomain(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            var result = GetObjectSchemaName(entry) == "domainDNS";

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        public static bool IsOrganizationalUnit(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            var result = GetObjectSchemaName(entry) == "organizationalUnit";

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        public static string NameProperty(this DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            // Stays null when the entry is null or when reading or casting the value throws; the
            // exception is logged.
            string result = null;
            
            if (entry != null)
            {
                try
                {
                    result = (string)entry.Properties["name"].Value;
                }
                catch (Exception ex)
                {
                    Tracer.Log(ex);
                }
            }

            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        /// <summary>
        /// A null entry, or a failure to read SchemaClassName, gives null, which matches none of
        /// the class names the predicates compare against.
        /// </summary>
        private static string GetObjectSchemaName(DirectoryEntry entry)
        {
            Tracer.LogEntrance(LogLevels.Verbose, entry);

            string result = null;

            if (entry != null)
            {
                try
                {
                    result = entry.SchemaClassName;
                }
                catch (Exception ex)
                {
                    // Reading entry.Path can itself throw, so it has its own empty catch; this
                    // lets the original exception still be logged below.
                    try
                    {
                        Tracer.Log("Failed to lookup the SchemaClassName of the object " + entry.Path);
                    }
                    catch
                    {
                    }

                    Tracer.Log(ex);
                }
            }

            return Tracer.LogExit(LogLevels.Verbose, result);
        }
    }
}
