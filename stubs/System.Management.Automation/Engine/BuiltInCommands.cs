// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): the commands every runspace
// has that the project's scripts and 008 run: Add-PSSnapin, Get-ExecutionPolicy and Set-ExecutionPolicy.
using System;
using System.Management.Automation.Runspaces;
using Microsoft.PowerShell;
using Microsoft.Win32;

namespace System.Management.Automation
{
    /// <summary>
    /// The built-in cmdlet classes.
    /// </summary>
    internal static class BuiltInCommands
    {
        public static readonly Type[] Types = { typeof(AddPSSnapinCommand), typeof(GetExecutionPolicyCommand), typeof(SetExecutionPolicyCommand) };
    }

    /// <summary>
    /// Add-PSSnapin Name[, Name...]: adds registered snap-ins to the runspace. A snap-in that is not
    /// registered, does not load or is already added is a non-terminating error.
    /// </summary>
    [Cmdlet("Add", "PSSnapin")]
    internal sealed class AddPSSnapinCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        public string[] Name { get; set; }

        protected override void ProcessRecord()
        {
            foreach (string name in Name)
            {
                try
                {
                    PSSnapInException warning;
                    Runtime.Context.Runspace.RunspaceConfiguration.AddPSSnapIn(name, out warning);
                }
                catch (PSSnapInException e)
                {
                    WriteError(new ErrorRecord(e, "AddPSSnapInRead", ErrorCategory.InvalidArgument, name));
                }
            }
        }
    }

    /// <summary>
    /// Where the machine's execution policy is kept, as by Windows PowerShell.
    /// </summary>
    internal static class ExecutionPolicyStore
    {
        public const string Key = @"Software\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell";
        public const string Value = "ExecutionPolicy";
    }

    /// <summary>
    /// Get-ExecutionPolicy: the machine's policy, Restricted when none is set.
    /// </summary>
    [Cmdlet("Get", "ExecutionPolicy")]
    internal sealed class GetExecutionPolicyCommand : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            string policy = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ExecutionPolicyStore.Key))
            {
                if (key != null)
                {
                    policy = key.GetValue(ExecutionPolicyStore.Value) as string;
                }
            }

            WriteObject(policy == null ? ExecutionPolicy.Restricted : (ExecutionPolicy)Enum.Parse(typeof(ExecutionPolicy), policy, true));
        }
    }

    /// <summary>
    /// Set-ExecutionPolicy [-ExecutionPolicy] Policy: sets the machine's policy. A policy that cannot
    /// be written is a non-terminating error.
    /// </summary>
    [Cmdlet("Set", "ExecutionPolicy")]
    internal sealed class SetExecutionPolicyCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public ExecutionPolicy ExecutionPolicy { get; set; }

        protected override void ProcessRecord()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ExecutionPolicyStore.Key))
                {
                    key.SetValue(ExecutionPolicyStore.Value, ExecutionPolicy.ToString());
                }
            }
            catch (Exception e)
            {
                if (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is System.IO.IOException)
                {
                    WriteError(new ErrorRecord(e, "SetExecutionPolicy", ErrorCategory.PermissionDenied, ExecutionPolicy));
                    return;
                }

                throw;
            }
        }
    }
}
