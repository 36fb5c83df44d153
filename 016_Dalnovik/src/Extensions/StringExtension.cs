namespace Dalnovik.Extensions
{
    using System;
    using System.Globalization;
    using System.IO;
    using Dalnovik.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Contains <see cref="string"/> extension methods.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Always returns the same fixed mask, whatever the input, so the real value never reaches
        /// logs. Null input is accepted too.
        /// </summary>
        public static string Mask(this string s)
        {
            return "***";
        }

        /// <summary>
        /// Determines whether the specified value is guid.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// 	<c>true</c> if [is guid] [the specified value]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Value is null.</exception>
        public static bool IsGuid(this string value)
        {
            Tracer.LogEntrance(value);
            // Braces are optional and are checked independently, so "{…" without a closing brace
            // also matches. Hex checks ignore case.
            bool isGuid = Regex.IsMatch(value, @"^{?([0-9A-F]){8}(-([0-9A-F]){4}){3}-([0-9A-F]){12}}?$", RegexOptions.IgnoreCase);
            Tracer.LogExit(isGuid);
            return isGuid;
        }

        /// <summary>
        /// Determines whether the provided string is MAC address based.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// 	<c>true</c> if [is mac address] [the specified value]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Value is Null.</exception>
        public static bool IsMacAddress(this string value)
        {
            Tracer.LogEntrance(value);
            // Six hex pairs separated by '-' or ':'. The "$" alternative lets the last pair end
            // the string, as in "00-1A-2B-3C-4D-5E". The separators may also be mixed.
            bool isMac = Regex.IsMatch(value, "^([0-9A-F]{2}(-|:|$)){6}$", RegexOptions.IgnoreCase);
            Tracer.LogExit(isMac);
            return isMac;
        }

        /// <summary>
        /// Determines whether the specified value is email a valid email address.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// 	<c>true</c> if [is email address] [the specified value]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEmailAddress(this string value)
        {
            Tracer.LogEntrance(value);
            // There are no ^ or $ anchors, so any string that contains an address-like part
            // matches. This includes a "Name" <addr> form.
            bool isEmail = Regex.IsMatch(value, @"(['""]{1,}.+['""]{1,}\s+)?<?[\w\.\-]+@[^\.][\w\.\-]+\.[a-z]{2,}>?", RegexOptions.IgnoreCase);
            return Tracer.LogExit(isEmail);
        }

        /// <summary>
        /// Determines if a file path contains a host name
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>True if the provided path contains a host name.</returns>
        public static bool IsUncPath(this string path)
        {
            Uri uri;
            // Only absolute URIs count. A relative or drive path gives false, and null gives false
            // instead of throwing.
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsUnc;
        }

        /// <summary>
        /// Shortens the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="length">The length.</param>
        /// <returns>The shortened path, or the path itself if it is not longer than the length.</returns>
        public static string AbbreviatePath(this string path, int length)
        {
            var result = path;
            var fileName = Path.GetFileName(path);
            var parentFolder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parentFolder))
            {
                return result;
            }

            var directory = new DirectoryInfo(parentFolder);

            if(path.Length > length)
            {
                if(IsUncPath(path))
                {
                    var root = Path.GetPathRoot(path);
                    // For a host that contains a dot, only the first label is kept:
                    // "\\srv.dom\share\a\b.txt" becomes "\\srv\..\a\b.txt". Otherwise the trailing
                    // "\share" part is dropped.
                    root = root.Contains(".") ? root.Split('.')[0] : root.Substring(0, root.LastIndexOf('\\'));
                    result = String.Format(CultureInfo.InvariantCulture, @"{0}\..\{1}\{2}", root, directory.Name, fileName);
                }
                else
                {
                    var root = Path.GetPathRoot(path);
                    // Keeps the root, the immediate parent folder and the file name. For example,
                    // "C:\x\y\z\f.txt" becomes "C:\..\z\f.txt". The result may still be longer
                    // than length.
                    result = String.Format(CultureInfo.InvariantCulture, @"{0}..\{1}\{2}", root, directory.Name, fileName);
                }
            }

            return result;
        }
    }
}
