/*
 * Models one access control entry and converts it to and from its SDDL text. ToString looks up
 * each set flag and right in the name tables and joins their two-letter names. Parse reads the
 * same tables in reverse, so a name must appear in a table to round-trip. Rights only grow,
 * because Add ORs new bits into the ones already held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// One ACE of a discretionary ACL, written and read in its SDDL form
    /// "(type;flags;rights;;;SID)", e.g. "(A;;GX;;;S-1-5-21-…)".
    /// </summary>
    public class AccessControlEntry
    {
        /// <summary>
        /// Indexed by the numeric AceType value, so the enum's values must follow this order. Parse
        /// maps a name back to its position with Array.IndexOf.
        /// </summary>
        private static readonly string[] AceTypeNames = { "A", "D", "OA", "OD", "AU", "AL", "OU", "OL" };

        private static readonly Dictionary<AceFlags, string> AceFlagNames = new Dictionary<AceFlags, string>
        {
            { AceFlags.ContainerInherit, "CI" },
            { AceFlags.ObjectInherit, "OI" },
            { AceFlags.NoPropagate, "NP" },
            { AceFlags.InheritOnly, "IO" },
            { AceFlags.Inherited, "ID" },
            { AceFlags.AuditSuccess, "SA" },
            { AceFlags.AuditFailure, "FA" }
        };

        private static readonly Dictionary<AceRights, string> RightNames = new Dictionary<AceRights, string>
        {
            { AceRights.GenericAll, "GA" },
            { AceRights.GenericRead, "GR" },
            { AceRights.GenericWrite, "GW" },
            { AceRights.GenericExecute, "GX" },
            { AceRights.StandardDelete, "SD" },
            { AceRights.ReadControl, "RC" },
            { AceRights.WriteDac, "WD" },
            { AceRights.WriteOwner, "WO" }
        };

        public AccessControlEntry(SecurityIdentity accountSid)
        {
            AccountSid = accountSid;
        }

        public SecurityIdentity AccountSid { get; private set; }

        public AceType AceType { get; set; }

        public AceFlags Flags { get; set; }

        public AceRights Rights { get; private set; }

        public void Add(AceRights rights)
        {
            Rights |= rights;
        }

        public override string ToString()
        {
            // Names are joined with no separator, one for each table entry whose bits are set. For
            // example, ContainerInherit plus ObjectInherit gives "CIOI". Bits with no table entry
            // produce no text.
            var flags = string.Concat(AceFlagNames.Where(flag => (Flags & flag.Key) != 0).Select(flag => flag.Value).ToArray());
            var rights = string.Concat(RightNames.Where(right => (Rights & right.Key) != 0).Select(right => right.Value).ToArray());
            // The two empty fields are the object and inherited-object GUID slots, which are
            // always written empty.
            return string.Format(CultureInfo.InvariantCulture, "({0};{1};{2};;;{3})", AceTypeNames[(int)AceType], flags, rights, AccountSid.Sid);
        }

        /// <summary>
        /// Reads the text between an ACE's parentheses; rights may also be a number ("0x20000000").
        /// </summary>
        internal static AccessControlEntry Parse(string ace)
        {
            // Expects at least six ';'-separated fields: type, flags, rights, two ignored GUID
            // fields, and the SID as the sixth.
            var parts = ace.Split(';');
            var entry = new AccessControlEntry(SecurityIdentity.SecurityIdentityFromSid(parts[5]))
            {
                AceType = (AceType)Array.IndexOf(AceTypeNames, parts[0]),
                Flags = (AceFlags)ParseNames(parts[1], AceFlagNames.ToDictionary(flag => flag.Value, flag => (uint)flag.Key))
            };

            // With a hex prefix the rights are read as a raw mask, so "0x20000000" becomes
            // GenericExecute. Any other text is read as two-letter names.
            if (parts[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                entry.Add((AceRights)uint.Parse(parts[2].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            else
            {
                entry.Add((AceRights)ParseNames(parts[2], RightNames.ToDictionary(right => right.Value, right => (uint)right.Key)));
            }

            return entry;
        }

        /// <summary>
        /// Joins the values of a run of two-letter names, e.g. "CIOI".
        /// </summary>
        private static uint ParseNames(string names, IDictionary<string, uint> values)
        {
            uint result = 0;
            // Steps two characters at a time and ignores a trailing odd character; an empty string
            // gives 0. For "CIOI" it reads "CI", then "OI", and ORs their values. A name missing
            // from the table throws KeyNotFoundException.
            for (var index = 0; index + 1 < names.Length; index += 2)
            {
                result |= values[names.Substring(index, 2)];
            }

            return result;
        }
    }
}
