/*
 * Reads one value from a registry key on each target computer and reports it through the cmdlet
 * output. The cmdlet itself only hands Key and Value to a nested executor per computer, whose
 * constructor splits the hive name off the key and picks the RegistryHive, throwing for an unknown
 * hive. After the base class's ping step, InvokePinged opens the remote hive, then the subkey,
 * then reads the value. On success it attaches RegPath and RegValue to the computer object; each
 * failure along the way is written as a computer error instead.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Management.Automation;
using Microsoft.Win32;

using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// Get data from a remote registry key or value
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaltafenRemoteRegistry", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Read Remote Registry" )]
    public sealed class GetCaltafenRemoteRegistryCommand : RemoteAdminPingableCommand
    {
        /// <summary>
        /// Registry key to read
        /// </summary>
        [Parameter( Mandatory = true, Position = 1)]
        [AdxUI(ResourceId = "DisplayNameKey")]
        public string Key { get; set; }

        /// <summary>
        /// Registry value to read
        /// </summary>
        [Parameter(Position = 2)]
        [AdxUI(ResourceId = "DisplayNameValue")]
        public string Value { get; set; }

        /// <summary>
        /// Being internal, this is not a cmdlet parameter; GetCommandExecutor passes a literal true
        /// for pass-through instead of reading this property.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SwitchParameter PassThru { get; set; }

        /// <summary>Constructor</summary>
        public GetCaltafenRemoteRegistryCommand()
            : base("GetCaltafenRemoteRegistryCommand.log")
        {
        }

        /// <summary>
        /// Gets an command executor for this adx powershell command.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <param name="cmdletOutput">The cmdlet output.</param>
        /// <returns></returns>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new GetCaltafenRemoteRegistryCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, true, Key, Value);
        }


        /// <summary>
        /// Gets a verb display string for the current process action
        /// This is the action that is performed when this command has been run
        /// it will be displayed in the UI for CaltafenAdministrator and is also used
        /// in dialogs when the user stops processing. Something like "Are you sure
        /// you want to stop processing, no actions will be done on the objects that
        /// has not been started." where 'actions' is the string that is returned by this
        /// method.
        /// </summary>
        protected override string GetProcessAction(ADComputer computer)
        {
            // An empty or null Value is shown as "(default)", e.g. Key "HKEY_USERS\.DEFAULT" with
            // no Value gives "RemoteRegistry HKEY_USERS\.DEFAULT\(default)".
            string value = string.IsNullOrEmpty(Value) ? Path.Combine(Key, "(default)") : Path.Combine(Key, Value);
            return "RemoteRegistry " + value;
        }

        /// <summary>
        /// Created once per computer; its constructor does all the key parsing, so a bad hive fails
        /// before InvokePinged runs.
        /// </summary>
        private class GetCaltafenRemoteRegistryCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string path;
            private readonly RegistryHive hive;
            private readonly string keyName;
            private readonly string value;

            public GetCaltafenRemoteRegistryCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, bool noPing, int pingTimeout, bool passThru, string key, string value)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                // Splits at the first backslash only: "HKEY_LOCAL_MACHINE\SOFTWARE\Foo" gives
                // ["HKEY_LOCAL_MACHINE", "SOFTWARE\Foo"], while a bare hive name gives a single
                // element.
                string[] parts = key.Split(new char[] { '\\' }, 2);

                // Same display path as GetProcessAction builds; later stored as RegPath and,
                // through Path.GetDirectoryName, used in the missing-key message.
                path = string.IsNullOrEmpty(value) ? Path.Combine(key, "(default)") : Path.Combine(key, value);

                // Matching ignores case, but only full hive names are accepted; short forms such
                // as HKLM reach the default branch and throw.
                switch (parts[0].ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT":
                        hive = RegistryHive.ClassesRoot;
                        break;
                    case "HKEY_CURRENT_USER":
                        hive = RegistryHive.CurrentUser;
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        hive = RegistryHive.LocalMachine;
                        break;
                    case "HKEY_USERS":
                        hive = RegistryHive.Users;
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        hive = RegistryHive.CurrentConfig;
                        break;
                    default:
                        throw new ArgumentException("Invalid registry hive: " + parts[0]);
                }

                // Null means the value is read straight from the hive's base key.
                keyName = (parts.Length > 1) ? parts[1] : null;

                this.value = value;
            }

            protected override string GenericErrorId
            {
                get { return "RemoteRegistry"; }
            }

            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                RegistryKey remoteKey;
                try
                {
                    WriteUIProgress("Opening remote registry");
                    Tracer.Log(Computer.DnsName);
                    // The DNS name is tried first; only an IOException leads to a second try with
                    // the plain computer name.
                    remoteKey = RegistryKey.OpenRemoteBaseKey(hive, Computer.DnsName);
                }
                catch (IOException)
                {
                    try
                    {
                        WriteUIProgress("Opening remote registry");
                        Tracer.Log(Computer.Name);
                        remoteKey = RegistryKey.OpenRemoteBaseKey(hive, Computer.Name);
                    }
                    catch (IOException e2)
                    {
                        // Both names failed, so the computer is reported as unavailable and
                        // nothing else is attempted.
                        WriteComputerError(e2, "Open remote registry", ErrorCategory.ResourceUnavailable);
                        Tracer.LogExit();
                        return;
                    }
                }

                try
                {
                    // OpenSubKey returns null when the key does not exist, which leads to the
                    // key-not-found branch below.
                    RegistryKey subKey = (keyName == null) ? remoteKey : remoteKey.OpenSubKey(keyName);
                    if (subKey != null)
                    {
                        // A null or empty value name reads the key's default value; GetValue
                        // returns null when the value is missing.
                        object regValue = subKey.GetValue(value);
                        if (regValue != null)
                        {
                            Computer.AddProperty("RegPath", path);
                            Computer.AddProperty("RegValue", regValue);
                            WriteUISuccess(regValue.ToString());
                        }
                        else
                        {
                            var stripe = new RegistryKeyMissingException("Value not found: " + value);
                            WriteComputerError(stripe, "Read registry value", ErrorCategory.ResourceUnavailable);
                        }
                    }
                    else
                    {
                        // GetDirectoryName drops the last segment of path, leaving the key part,
                        // e.g. HKEY_USERS\X\Bar gives HKEY_USERS\X.
                        var stripe = new RegistryKeyMissingException("Registry key not found: " + Path.GetDirectoryName(path));
                        WriteComputerError(stripe, "Read registry sub key", ErrorCategory.ResourceUnavailable);
                    }


                }
                catch (UnauthorizedAccessException e)
                {
                    // Access problems on the subkey or value land here; the open step above only
                    // catches IOException.
                    WriteComputerError(e, "RegistryAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (SecurityException e)
                {
                    WriteComputerError(e, "RegistryAccessDenied", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();

            }
        }

    }
}
