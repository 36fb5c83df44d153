/*
 * Extension methods read typed values from the attributes of an LDAP search result entry. Each
 * looks the attribute up by name in entry.Attributes and treats a missing attribute as absent
 * rather than as an error. The single-valued readers use only the first value. ReadSid,
 * ReadSecurityDescriptor and ReadGuid build on ReadByteArray, ReadSidList builds on
 * ReadByteArrayList, and the numeric, date and string readers parse the first value as text.
 * GuidToFilterString goes the other way, turning a Guid into the escaped byte form an LDAP filter
 * uses to match a binary attribute.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Dalnovik.Diagnostics;

namespace Dalnovik.ActiveDirectory
{
    public static class SearchResultEntryExtensions
    {
        /// <summary>
        /// Converts a guid to an ldap filter compatible string.
        /// http://msdn.microsoft.com/en-us/library/ms675768.aspx
        /// </summary>
        public static string GuidToFilterString(Guid guid)
        {
            Tracer.LogEntrance(guid);

            // Each of the 16 bytes from ToByteArray becomes a backslash plus two lowercase hex
            // digits, giving a 48-character string. ToByteArray stores the first three Guid fields
            // little-endian, so 01020304-0506-0708-090a-0b0c0d0e0f10 becomes
            // \04\03\02\01\06\05\08\07\09\0a\0b\0c\0d\0e\0f\10, which matches the stored binary
            // value rather than the printed text.
            var filter = guid.ToByteArray().Aggregate(string.Empty,
                (soFar, nextByte) => soFar + "\\" + nextByte.ToString("x2"));

            return Tracer.LogExit(filter);
        }

        /// <summary>
        /// Reads a binary sid list.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static IEnumerable<SecurityIdentifier> ReadSidList(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            // Each value is parsed as a binary SID starting at offset 0. ToList makes conversion
            // errors surface here rather than later, when the caller enumerates.
            var sids = entry.ReadByteArrayList(attributeName).Select(b => new SecurityIdentifier(b, 0)).ToList();

            return Tracer.LogExit(LogLevels.ExtraVerbose, sids);
        }

        /// <summary>
        /// Reads an attribute containing a list of byte arrays.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static IEnumerable<byte[]> ReadByteArrayList(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            // A missing attribute leaves the list empty, so callers get an empty sequence rather
            // than null.
            DirectoryAttribute attr = entry.Attributes[attributeName];
            var list = new List<byte[]>();
            if (attr != null)
            {
                foreach (var item in attr)
                {
                    // Only a COMException is caught; it is logged and that value is skipped. Any
                    // other exception, including a failed cast of a value that is not a byte
                    // array, propagates to the caller.
                    try
                    {
                        list.Add((byte[])item);
                    }
                    catch (COMException ex)
                    {
                        Tracer.Log(ex);
                    }
                }
            }

            return Tracer.LogExit(LogLevels.ExtraVerbose, list);
        }

        /// <summary>
        /// Reads a SID attribute.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static SecurityIdentifier ReadSid(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            var array = ReadByteArray(entry, attributeName);
            // Null when ReadByteArray finds no value. A string value reaches here as its UTF-8
            // bytes.
            SecurityIdentifier sid = (array == null) ? null : new SecurityIdentifier(array, 0);

            return Tracer.LogExit(LogLevels.ExtraVerbose, sid);
        }

        /// <summary>
        /// Reads a security desciptor attribute.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static RawSecurityDescriptor ReadSecurityDescriptor(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            var array = ReadByteArray(entry, attributeName);
            // The descriptor is parsed from the binary form starting at offset 0, and is null when
            // the attribute is missing or has no values.
            RawSecurityDescriptor sd = (array == null) ? null : new RawSecurityDescriptor(array, 0);

            return Tracer.LogExit(LogLevels.ExtraVerbose, sd);
        }

        /// <summary>
        /// Reads a binary attribute. The attributes is expected to be the first attribute in the collection.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static byte[] ReadByteArray(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            var attribute = entry.Attributes[attributeName];
            byte[] value = null;
            // Only the first value is used, so further values of a multi-valued attribute are
            // ignored. A missing or empty attribute returns null.
            if (attribute != null && attribute.Count > 0)
            {
                var item = attribute[0];
                if (item is byte[])
                {
                    value = (byte[])item;
                }
                else if (item is string)
                {
                    // A value that arrived as text is re-encoded as UTF-8 so callers still get
                    // bytes; for example "ab" becomes {0x61, 0x62}.
                    Tracer.Log(LogLevels.Verbose, "Attribute '{0}' is a string, convert to byte array", attributeName);
                    value = Encoding.UTF8.GetBytes((string) item);
                }
                else
                {
                    // Any other runtime type, or a null first value, is reported with its type
                    // name in an InvalidDataException.
                    var message = string.Format(
                        "The byte array attribute type is of an unexpected datatype '{0}'. Byte array or string was expected.",
                        (item == null) ? "NULL" : item.GetType().ToString());
                    throw Tracer.LogExit(LogLevels.Verbose, new InvalidDataException(message));
                }
            }

            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// Parses the first value as fourteen digits from year to second followed by the literal
        /// ".0Z". Anything else yields null instead of an exception, including a non-zero fraction,
        /// another suffix, or a binary value, which the as cast turns into null.
        /// </summary>
        public static DateTime? ReadDateTime(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            var attribute = entry.Attributes[attributeName];
            DateTime? value = null;
            if (attribute != null && attribute.Count > 0)
            {
                var item = attribute[0] as string;
                Tracer.Log(LogLevels.ExtraVerbose, "Raw '{0}': '{1}'", attributeName, item);
                DateTime dummy;
                if (DateTime.TryParseExact(item, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dummy))
                {
                    value = dummy;
                }
            }

            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// Returns null when the attribute is missing or empty. It also returns null when the first
        /// value is not a string, because the as cast does not convert binary values.
        /// </summary>
        public static string ReadString(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            DirectoryAttribute attribute = entry.Attributes[attributeName];
            if (attribute == null || attribute.Count == 0)
            {
                return Tracer.LogExit(LogLevels.ExtraVerbose, (string)null);
            }

            var value = attribute[0] as string;

            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// The first value is parsed as text. A missing attribute, a binary value, non-numeric text
        /// or a number outside int range all fall back to defaultValue, so "3000000000" returns the
        /// default.
        /// </summary>
        public static int ReadInt(this SearchResultEntry entry, string attributeName, int defaultValue)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName, defaultValue);

            DirectoryAttribute attribute = entry.Attributes[attributeName];
            if (attribute == null || attribute.Count == 0)
            {
                return Tracer.LogExit(LogLevels.ExtraVerbose, defaultValue);
            }

            var strValue = attribute[0] as string;
            int value;
            if (!int.TryParse(strValue, out value))
            {
                value = defaultValue;
            }
            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// Follows the same fallback rules as ReadInt but with the long range.
        /// "9223372036854775808" is one past Int64.MaxValue and returns defaultValue.
        /// </summary>
        public static Int64 ReadInt64(this SearchResultEntry entry, string attributeName, Int64 defaultValue)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName, defaultValue);

            DirectoryAttribute attribute = entry.Attributes[attributeName];
            if (attribute == null || attribute.Count == 0)
            {
                return Tracer.LogExit(LogLevels.ExtraVerbose, defaultValue);
            }

            var strValue = attribute[0] as string;
            Int64 value;
            if (!Int64.TryParse(strValue, out value))
            {
                value = defaultValue;
            }
            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// Reading the attributeName as a list of text values.
        /// The values a read the byte array, converted to UTF8 string and added to a text list
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public static IEnumerable<string> ReadStringList(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);
            var returnValue = new List<string>();
            var values = entry.Attributes[attributeName];
            if (values != null)
            {
                // Every value is cast to byte[] and decoded as UTF-8, so each value of a
                // multi-valued attribute becomes one list entry, in order. A missing attribute
                // gives an empty list.
                foreach (var v in values)
                {
                    var bytesV = (byte[])v;
                    String stringV = System.Text.Encoding.UTF8.GetString(bytesV);
                    Tracer.Log(LogLevels.ExtraVerbose, "Line: '{0}'", stringV);
                    returnValue.Add(stringV);
                }
            }
            return Tracer.LogExit(LogLevels.ExtraVerbose, returnValue);
        }

        /// <summary>
        /// The first value must be Guid text that the Guid string constructor accepts. Empty or
        /// non-string values give null, while malformed non-empty text throws FormatException.
        /// </summary>
        public static Guid? ReadGuidFromString(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);

            var attribute = entry.Attributes[attributeName];
            Guid? value = null;
            if (attribute != null && attribute.Count > 0)
            {
                var item = attribute[0] as string;
                if (!string.IsNullOrEmpty(item))
                {
                    value = new Guid(item);
                }
            }

            return Tracer.LogExit(LogLevels.ExtraVerbose, value);
        }

        /// <summary>
        /// Passes the first value's bytes to the Guid byte constructor, which needs exactly 16
        /// bytes. A string value arrives as its UTF-8 bytes, so a 36-character Guid text gives 36
        /// bytes and the constructor throws ArgumentException.
        /// </summary>
        public static Guid? ReadGuid(this SearchResultEntry entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, entry, attributeName);

            var bytes = ReadByteArray(entry, attributeName);
            var returnValue = bytes != null ? new Guid(bytes) : (Guid?) null;
            return Tracer.LogExit(LogLevels.ExtraVerbose, returnValue);
        }
    }
}
