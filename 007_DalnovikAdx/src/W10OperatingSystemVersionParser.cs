/*
 * Pulls the build number out of a Windows 10 style version string.
 */
using System;
using System.Text.RegularExpressions;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx
{
    public class W10OperatingSystemVersionParser
    {
        /// <summary>
        /// The text inside the parentheses is captured: '10.0 (19045)' gives 19045, while '6.3
        /// (9600)' doesn't match.
        /// </summary>
        private static readonly Regex w10OsVersionRegEx = new Regex(@"^10.\d+ \(([^\)]*)\)$", RegexOptions.Compiled);

        public bool Parse(string operatingSystemVersion, out int w10Build)
        {
            Tracer.Log("Parsing version '{0}'", operatingSystemVersion);
            w10Build = 0;
            var match = w10OsVersionRegEx.Match(operatingSystemVersion);
            if (match.Success)
            {
                // A capture that isn't a whole number, as in '10.0 (abc)', returns false and
                // leaves w10Build at 0.
                var ret = Int32.TryParse(match.Groups[1].Value, out w10Build);
                Tracer.Log("Parsing version '{0}' -> '{1}'", operatingSystemVersion, w10Build);
                return ret;
            }
            Tracer.Log("Parsing version '{0}' -> not w10", operatingSystemVersion);
            return false;
        }
    }
}
