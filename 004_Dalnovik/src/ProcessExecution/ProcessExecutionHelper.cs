using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dalnovik.Diagnostics;

namespace Dalnovik.ProcessExecution
{
    /// <summary>
    /// Class ProcessExecutionHelper.
    /// </summary>
    public static class ProcessExecutionHelper
    {
        private static Func<string, string> _convertExecutablePathToParameter;

        /// <summary>
        /// Constructs the command line.
        /// </summary>
        /// <param name="executablePath">The executable path.</param>
        /// <returns>System.String.</returns>
        public static string ConstructCommandLine(string executablePath)
        {
            Tracer.LogEntrance(executablePath);
            // Environment variables are expanded and the whole path is wrapped in double quotes,
            // so spaces in it stay one token, e.g. C:\My Tools\run.exe becomes "C:\My
            // Tools\run.exe".
            string retVal = string.Format("{0}{1}{0}", '"', Environment.ExpandEnvironmentVariables(executablePath));
            return Tracer.LogExit(retVal);
        }

        /// <summary>
        /// Constructs the command line.
        /// </summary>
        /// <param name="executablePath">The executable path.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>System.String.</returns>
        public static string ConstructCommandLine(string executablePath, IEnumerable<string> parameters)
        {
            Tracer.LogEntrance(executablePath, parameters);
            string result = ConstructCommandLine(executablePath);
            // The sequence is enumerated here and again when joined, so a lazy source runs twice.
            // An empty list adds no trailing space.
            if(parameters.Any())
            {
                result = result + " " + ConstructParameterString(parameters);
            }
            return Tracer.LogExit(result);
        }


        /// <summary>
        /// Constructs the parameter string.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>System.String.</returns>
        public static string ConstructParameterString(IEnumerable<string> parameters)
        {
            Tracer.LogEntrance(parameters);

            // Every parameter is quoted, even one without spaces, and parameters are joined with
            // single spaces.
            string rval = string.Join(" ", parameters.Select(p => QuoteParameter(p)).ToArray());
            return Tracer.LogExit(rval);
        }

        /// <summary>
        /// Expands environment variables in a parameter and quotes it so that
        /// embedded quotes and trailing backslashes stay part of the argument.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>System.String.</returns>
        private static string QuoteParameter(string parameter)
        {
            string expanded = Environment.ExpandEnvironmentVariables(parameter);
            // A quote preceded by n backslashes becomes 2n backslashes plus an escaped quote. a"b
            // becomes a\"b, and a\"b becomes a\\\"b, so the parser gives back the original text.
            string escaped = Regex.Replace(expanded, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return string.Format("{0}{1}{0}", '"', escaped);
        }
    }
}
