// Stands in for RunspaceInvoke and Microsoft.PowerShell.ExecutionPolicy of Windows PowerShell's
// System.Management.Automation, as 008's ExecutionController calls them to read and set the execution policy.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs script text in a runspace of its own and returns what it wrote.
    /// </summary>
    public class RunspaceInvoke
    {
        private readonly Runspace _runspace;

        public RunspaceInvoke()
        {
            _runspace = RunspaceFactory.CreateRunspace();
            _runspace.Open();
        }

        /// <summary>
        /// The output; non-terminating errors are dropped, a terminating one is thrown.
        /// </summary>
        public Collection<PSObject> Invoke(string script)
        {
            IList errors;
            return Invoke(script, null, out errors);
        }

        /// <summary>
        /// The output, with input (may be null) for $input; errors gets the ErrorRecords of
        /// non-terminating errors, a terminating one is thrown.
        /// </summary>
        public Collection<PSObject> Invoke(string script, IEnumerable input, out IList errors)
        {
            Pipeline pipeline = _runspace.CreatePipeline(script);
            if (input != null)
            {
                pipeline.Input.Write(input, true);
            }

            pipeline.Input.Close();
            Collection<PSObject> output = pipeline.Invoke();
            errors = pipeline.Error.NonBlockingRead();
            return output;
        }
    }
}

namespace Microsoft.PowerShell
{
    /// <summary>
    /// The machine's rule for running scripts: the policies 008 reads and sets, and Restricted, the
    /// policy of a machine where none is set. This engine itself does not refuse scripts.
    /// </summary>
    public enum ExecutionPolicy
    {
        Unrestricted,
        RemoteSigned,
        Restricted
    }
}
