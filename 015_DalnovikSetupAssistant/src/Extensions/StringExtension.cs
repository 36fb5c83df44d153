/*
 * String helpers: Mask hides a value behind a fixed placeholder, the Is* methods check format with
 * case-insensitive regular expressions or Uri parsing, and AbbreviatePath shortens long paths to
 * their root, parent folder and file name, calling IsUncPath to choose the network-path form.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Dalnovik.SetupAssistant.Extensions
{
    public static class StringExtension
    {
        public static string Mask(this string s)
        {
            // The input is ignored, so every value, null included, gives the same placeholder.
            return "***";
        }

        public static bool IsGuid(this string value)
        {
            var result = Regex.IsMatch(value, "^{?([0-9A-F]){8}(-([0-9A-F]){4}){3}-([0-9A-F]){12}}?$", RegexOptions.IgnoreCase);
            return result;
        }

        public static bool IsMacAddress(this string value)
        {
            // Six hex pairs, each followed by '-', ':' or the end, as in "00:1A:2B:3C:4D:5E".
            var result = Regex.IsMatch(value, "^([0-9A-F]{2}(-|:|$)){6}$", RegexOptions.IgnoreCase);
            return result;
        }

        public static bool IsEmailAddress(this string value)
        {
            var result = Regex.IsMatch(value, @"(['""]{1,}.+['""]{1,}\s+)?<?[\w\.\-]+@[^\.][\w\.\-]+\.[a-z]{2,}>?", RegexOptions.IgnoreCase);
            return result;
        }

        public static bool IsUncPath(this string path)
        {
            // Relative or unparsable text yields false rather than throwing.
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsUnc)
            {
                return true;
            }

            return false;
        }

        public static string AbbreviatePath(this string path, int length)
        {
            string abbreviatedPath = path;
            string fileName = Path.GetFileName(path);
            string dirPath = Path.GetDirectoryName(path);
            // A bare file name has no folder to shorten.
            if (string.IsNullOrEmpty(dirPath))
            {
                return path;
            }

            DirectoryInfo dir = new DirectoryInfo(dirPath);
            // The result is not checked against length afterwards.
            if (path.Length > length)
            {
                if (IsUncPath(path))
                {
                    string servername = Path.GetPathRoot(path);
                    // For "\\srv\share\docs\a.txt" the root "\\srv\share" is cut at its last
                    // backslash to "\\srv", giving "\\srv\..\docs\a.txt".
                    servername = servername.Contains(".")
                        ? servername.Split('.')[0]
                        : servername.Substring(0, servername.LastIndexOf('\\'));

                    abbreviatedPath = string.Format(CultureInfo.InvariantCulture, @"{0}\..\{1}\{2}", servername, dir.Name, fileName);
                }
                else
                {
                    string labelName = Path.GetPathRoot(path);
                    // The root "C:\" already ends with a separator, so "C:\x\y\z.txt" becomes
                    // "C:\..\y\z.txt".
                    abbreviatedPath = string.Format(CultureInfo.InvariantCulture, @"{0}..\{1}\{2}", labelName, dir.Name, fileName);
                }
            }

            return abbreviatedPath;
        }
    }
}
