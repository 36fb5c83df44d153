/*
 * Exception for a PowerShell command line that could not be handled, carrying that line and, when
 * given, the error text. The two-string constructor builds its message from both with invariant
 * formatting, while the inner-exception constructor records only the command line and leaves
 * Errors null. GetObjectData writes CommandLine and Errors under fixed keys, and the private
 * serialization constructor reads them back under the same keys, so the two must change together.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Dalnovik.Adx.UI.PowerShellParser
{
    [Serializable]
    public sealed class InvalidPowerShellCmdLineException : Exception
    {
        public InvalidPowerShellCmdLineException(string message) : base(message)
        {
        }

        public InvalidPowerShellCmdLineException()
        {
        }

        public InvalidPowerShellCmdLineException(string commandLine, string errors)
            : base(FormatErrorMessage(commandLine, errors))
        {
            CommandLine = commandLine;
            Errors = errors;
        }

        /// <summary>
        /// This overload keeps the cause as InnerException instead of an error string, so Errors
        /// stays null.
        /// </summary>
        public InvalidPowerShellCmdLineException(string commandLine, Exception innerException)
            : base("Invalid cmdline: " + commandLine, innerException)
        {
            CommandLine = commandLine;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        private InvalidPowerShellCmdLineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // A null value stored by GetObjectData comes back as null here.
            CommandLine = info.GetString("CommandLine");
            Errors = info.GetString("Errors");
        }

        public string CommandLine { get; set; }

        public string Errors { get; set; }

        private static string FormatErrorMessage(string commandLine, string errors)
        {
            // For the command line "Get-Item x" and errors "bad token", the message is "Invalid
            // cmdline: Get-Item x", a newline, then "bad token".
            return string.Format(CultureInfo.InvariantCulture, "Invalid cmdline: {0}\n{1}", commandLine, errors);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("CommandLine", CommandLine);
            info.AddValue("Errors", Errors);
        }
    }
}
