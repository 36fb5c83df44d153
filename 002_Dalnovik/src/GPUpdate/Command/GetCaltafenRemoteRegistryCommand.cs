/*
 * Reads one registry value from each selected computer. The cmdlet takes a full key path and an
 * optional value name, and builds a per-computer executor. That executor splits the path into a
 * hive and a subkey, opens the remote hive, and reads the value. On success the path and value go
 * onto the computer object as RegPath and RegValue. A missing key or value, or refused access, is
 * reported as an error for that computer instead of being thrown.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsCommon.Get, "CaltafenRemoteRegistry", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Read Remote Registry")]
    public sealed class GetCaltafenRemoteRegistryCommand : GPUpdateProPingableCommand
    {
        public GetCaltafenRemoteRegistryCommand() : base("GetCaltafenRemoteRegistryCommand.log")
        {
        }

        /// <summary>
        /// Full path that must begin with a hive name spelled out in full, such as
        /// HKEY_LOCAL_MACHINE\Software\Example.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1)]
        [AdxUI(ResourceId = "DisplayNameKey")]
        public string Key
        { get; set; }

        /// <summary>
        /// Value name; when it is null or empty, the key's default value is read.
        /// </summary>
        [Parameter(Position = 2)]
        [AdxUI(ResourceId = "DisplayNameValue")]
        public string Value
        { get; set; }

        /// <summary>
        /// Not a cmdlet parameter; the executor is always created with passThru set to true.
        /// </summary>
        internal SwitchParameter PassThru { get; set; }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new GetCaltafenRemoteRegistryCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, true, Key, Value);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            // Display path only. Key "HKEY_USERS\X" with no Value gives "HKEY_USERS\X\(default)".
            string path = string.IsNullOrEmpty(Value) ? Path.Combine(Key, @"(default)") : Path.Combine(Key, Value);

            return "RemoteRegistry " + path;
        }

        private sealed class
            GetCaltafenRemoteRegistryCommandExecutor : PingFirstCommandExecutor
        {
            public GetCaltafenRemoteRegistryCommandExecutor(
                IThreadedCmdletOutput cmdletOutput,
                ADComputer computer,
                bool noPing,
                int pingTimeout,
                bool passThru,
                string key,
                string value) : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                // Splits at the first backslash only. "HKEY_LOCAL_MACHINE\Software\A\B" gives the
                // hive "HKEY_LOCAL_MACHINE" and the subkey "Software\A\B".
                string[] keyItems = key.Split(new[] { '\\' }, 2);
                _path = string.IsNullOrEmpty(value) ? Path.Combine(key, @"(default)") : Path.Combine(key, value);
                // Matching ignores case, but short forms such as HKLM fall to the default case and
                // throw.
                switch (keyItems[0].ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT":
                        _hive = RegistryHive.ClassesRoot;
                        break;
                    case "HKEY_CURRENT_USER":
                        _hive = RegistryHive.CurrentUser;
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        _hive = RegistryHive.LocalMachine;
                        break;
                    case "HKEY_USERS":
                        _hive = RegistryHive.Users;
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        _hive = RegistryHive.CurrentConfig;
                        break;
                    default:
                        throw new ArgumentException("Invalid registry hive: " + keyItems[0]);
                }
                // A key with no backslash leaves _keyName null, and the value is then read
                // straight from the hive root.
                _keyName = keyItems.Length > 1 ? keyItems[1] : null;
                // RegistryKey.GetValue with a null or empty name reads the key's unnamed default
                // value.
                _value = value;
            }

            #region Overrides

            protected override string GenericErrorId
            {
                get { return "RemoteRegistry"; }
            }

            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                RegistryKey rootKey;

                try
                {
                    WriteUIProgress("Opening remote registry");
                    Tracer.Log(Computer.DnsName);
                    // The DNS name is tried first. On an IOException the plain computer name is
                    // tried, and only if that also fails is the error reported and the method
                    // left.
                    rootKey = RegistryKey.OpenRemoteBaseKey(_hive, Computer.DnsName);
                }
                catch (IOException)
                {
                    try
                    {
                        WriteUIProgress("Opening remote registry");
                        Tracer.Log(Computer.Name);
                        rootKey = RegistryKey.OpenRemoteBaseKey(_hive, Computer.Name);
                    }
                    catch (IOException exHost)
                    {
                        WriteComputerError(exHost, "Open remote registry", ErrorCategory.ResourceUnavailable);
                        Tracer.LogExit();
                        return;
                    }
                }

                try
                {
                    // Open the key:
                    RegistryKey key = _keyName == null ? rootKey : rootKey.OpenSubKey(_keyName);
                    // OpenSubKey returns null when the subkey does not exist, which the else
                    // branch reports.
                    if (key != null)
                    {
                        // Read the value:
                        object val = key.GetValue(_value);
                        // GetValue returns null for a missing value, so a missing value cannot be
                        // told apart from an absent one.
                        if (val != null)
                        {
                            Computer.AddProperty("RegPath", _path);
                            Computer.AddProperty("RegValue", val);
                            WriteUISuccess(val.ToString());
                        }
                        else
                        {
                            RegistryKeyMissingException exm = new RegistryKeyMissingException("Value not found: " + _value);
                            WriteComputerError(exm, "Read registry value", ErrorCategory.ResourceUnavailable);
                        }
                    }
                    else
                    {
                        // GetDirectoryName drops the last segment of _path, leaving just the key
                        // path for the message.
                        RegistryKeyMissingException exm = new RegistryKeyMissingException("Registry key not found: " + Path.GetDirectoryName(_path));
                        WriteComputerError(exm, "Read registry sub key", ErrorCategory.ResourceUnavailable);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Both access failures are reported under the same error id and the
                    // PermissionDenied category.
                    WriteComputerError(ex, "RegistryAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (SecurityException ex)
                {
                    WriteComputerError(ex, "RegistryAccessDenied", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();
            }

            #endregion
            /// <summary>
            /// Hive parsed from the first segment of the key path.
            /// </summary>
            private readonly RegistryHive _hive;
            /// <summary>
            /// Subkey below the hive, or null to read at the root.
            /// </summary>
            private readonly string _keyName;
            /// <summary>
            /// Key plus value name, or "(default)", stored as RegPath and used in messages.
            /// </summary>
            private readonly string _path;
            /// <summary>
            /// Value name exactly as given, possibly null or empty.
            /// </summary>
            private readonly string _value;
        }
    }
}
