using Dalnovik.Diagnostics;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Dalnovik.Extensions
{
    /// <summary>
    /// Provides miscellaneous and commonly reused extension methods for strings
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Masks a string usually to mask a password string by overriding it with a static set of characters. Useful for log output.
        /// </summary>
        /// <param name="s">String to mask</param>
        /// <returns>The masked string</returns>
        public static String Mask(this String s)
        {
            // Returns the same three asterisks for any input, null included, so the length of the
            // secret never shows.
            return "***";
        }

        /// <summary>
        /// Checks whether the string is in the VALID GUID format.
        /// </summary>
        /// <param name="value"></param>
        public static bool IsGuid(this string value)
        {
            Tracer.LogEntrance(value);
            // Accepts 32 hex digits grouped 8-4-4-4-12 in either case. The opening and closing
            // braces are each optional, independently of the other.
            bool ret = System.Text.RegularExpressions.Regex.IsMatch(value, "^{?([0-9A-F]){8}(-([0-9A-F]){4}){3}-([0-9A-F]){12}}?$",
                                                   RegexOptions.IgnoreCase);
            return Tracer.LogExit(ret);
        }

        public static bool IsMacAddress(this string value)
        {
            Tracer.LogEntrance(value);
            // Each of the six pairs must be followed by '-', ':' or the end. So
            // "00-1A-2B-3C-4D-5E" and "00:1A:2B:3C:4D:5E" match, and mixed separators match as
            // well.
            bool ret = System.Text.RegularExpressions.Regex.IsMatch(value, "^([0-9A-F]{2}(-|:|$)){6}$", RegexOptions.IgnoreCase);
            Tracer.LogExit(ret);
            return ret;
        }

        public static bool IsEmailAddress(this string value)
        {
            Tracer.LogEntrance(value);
            // The pattern is not anchored, so a matching address anywhere in the string is enough.
            bool ret = System.Text.RegularExpressions.Regex.IsMatch(value,
                                                              @"(['""]{1,}.+['""]{1,}\s+)?" + // "Display Name" name (optional)
                                                              "<?" + // Left side
                                                              @"[\w\.\-]+" + // at least one word or dot or dash
                                                              "@" + // @ Splitter
                                                              @"[^\.][\w\.\-]+" + // Domain name
                                                              @"\." + // Domain suffix dot splitter separator
                                                              @"[a-z]{2,}>?", RegexOptions.IgnoreCase);
            return Tracer.LogExit(ret);
        }

        public static bool IsUncPath(this string path)
        {
            Uri outUri;
            // A relative path or null makes TryCreate fail, which gives false.
            return Uri.TryCreate(path, UriKind.Absolute, out outUri) && outUri.IsUnc;
        }

        public static string AbbreviatePath(this string path, int length)
        {
            var returnString = path;
            var file = Path.GetFileName(path);
            var origPath = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(origPath))
            {
                return returnString;
            }

            var path2 = new DirectoryInfo(origPath);

            // Paths within length are returned as given. Longer ones keep only the root, the last
            // directory and the file, so the result can still exceed length: "C:\a\b\c\f.txt"
            // becomes "C:\..\c\f.txt".
            if (path.Length > length)
            {
                if (IsUncPath(path))
                {
                    var root = Path.GetPathRoot(path);
                    // The share and any dotted host suffix are dropped:
                    // "\\srv.example.local\share\dir\f.txt" becomes "\\srv\..\dir\f.txt".
                    root = root.Contains(".") ? root.Split('.')[0] : root.Substring(0, root.LastIndexOf('\\'));
                    returnString = string.Format(CultureInfo.InvariantCulture, @"{0}\..\{1}\{2}", root, path2.Name, file);
                }
                else
                {
                    var root = Path.GetPathRoot(path);
                    returnString = string.Format(CultureInfo.InvariantCulture, @"{0}..\{1}\{2}", root, path2.Name, file);
                }
            }

            return returnString;
        } 
    }
}
