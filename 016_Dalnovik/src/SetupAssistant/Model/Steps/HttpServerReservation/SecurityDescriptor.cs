/*
 * Converts a URL reservation's DACL between SDDL text and an object holding a flag set and an
 * ordered list of access control entries. ToString writes "D:", then the flag letters, then each
 * entry's own text in list order. Parse reads that layout back and hands each parenthesized entry
 * to AccessControlEntry.Parse.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// The discretionary ACL of a security descriptor, as HTTP.sys keeps it for a URL reservation:
    /// the SDDL text "D:(A;;GX;;;S-1-5-21-…)".
    /// </summary>
    public class SecurityDescriptor
    {
        public SecurityDescriptor()
        {
            Dacl = new Collection<AccessControlEntry>();
        }

        public AclFlags DaclFlags { get; set; }

        public Collection<AccessControlEntry> Dacl { get; private set; }

        public override string ToString()
        {
            var sddl = new StringBuilder("D:");
            // Flag letters are written in the order P, AR, AI, so Protected with Inherited gives
            // "D:PAI".
            if ((DaclFlags & AclFlags.Protected) != 0) sddl.Append("P");
            if ((DaclFlags & AclFlags.MustInherit) != 0) sddl.Append("AR");
            if ((DaclFlags & AclFlags.Inherited) != 0) sddl.Append("AI");
            foreach (var entry in Dacl)
            {
                sddl.Append(entry);
            }

            return sddl.ToString();
        }

        /// <summary>
        /// Reads the D: part of an SDDL text; owner, group and SACL parts are left out.
        /// </summary>
        public static SecurityDescriptor Parse(string sddl)
        {
            var descriptor = new SecurityDescriptor();
            // Text without "D:" yields an empty descriptor that has no flags.
            var start = sddl.IndexOf("D:", StringComparison.Ordinal);
            if (start < 0)
            {
                return descriptor;
            }

            var position = start + 2;
            var flags = new StringBuilder();
            // Flag letters run up to the first "(" or ":", so "D:PAI(A;;GX;;;S-1-1-0)" collects
            // "PAI".
            while (position < sddl.Length && sddl[position] != '(' && sddl[position] != ':')
            {
                flags.Append(sddl[position++]);
            }

            if (flags.ToString().Contains("P")) descriptor.DaclFlags |= AclFlags.Protected;
            if (flags.ToString().Contains("AR")) descriptor.DaclFlags |= AclFlags.MustInherit;
            if (flags.ToString().Contains("AI")) descriptor.DaclFlags |= AclFlags.Inherited;

            // The first character that is not "(" ends the entry list.
            while (position < sddl.Length && sddl[position] == '(')
            {
                var end = sddl.IndexOf(')', position);
                // The entry's text is passed without its parentheses.
                descriptor.Dacl.Add(AccessControlEntry.Parse(sddl.Substring(position + 1, end - position - 1)));
                position = end + 1;
            }

            return descriptor;
        }
    }
}
