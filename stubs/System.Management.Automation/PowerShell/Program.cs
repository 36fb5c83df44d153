// Stands in for Windows PowerShell's console program PowerShell.exe, the way users and scheduled tasks run the
// snap-ins: PowerShell.exe [-NoProfile] [-NonInteractive] [-ExecutionPolicy Policy] (-Command text... | -File path |
// text...). Output objects go to stdout as their string forms, error records to stderr; the exit code is 1 after a
// terminating error, else 0.
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace PowerShell
{
    /// <summary>
    /// The console host.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null;
            for (int i = 0; i < args.Length && script == null; i++)
            {
                string option = args[i].StartsWith("-", StringComparison.Ordinal) ? args[i].Substring(1) : null;
                if (option == null)
                {
                    script = Join(args, i);
                }
                else if (Is(option, "Command", 1))
                {
                    script = Join(args, i + 1);
                }
                else if (Is(option, "File", 1) && i + 1 < args.Length)
                {
                    if (i + 2 < args.Length)
                    {
                        return Fail("Arguments after -File are not supported.");
                    }

                    if (!File.Exists(args[i + 1]))
                    {
                        return Fail("The file " + args[i + 1] + " does not exist.");
                    }

                    script = File.ReadAllText(args[i + 1]);
                }
                else if (Is(option, "ExecutionPolicy", 2) && i + 1 < args.Length)
                {
                    // Accepted and ignored: the engine does not refuse scripts.
                    i++;
                }
                else if (!Is(option, "NoProfile", 3) && !Is(option, "NonInteractive", 4))
                {
                    return Fail("Unknown or incomplete option: " + args[i]);
                }
            }

            if (string.IsNullOrEmpty(script))
            {
                return Fail("Usage: PowerShell.exe [-NoProfile] [-NonInteractive] [-ExecutionPolicy Policy] (-Command text | -File path | text)");
            }

            return Run(script);
        }

        /// <summary>
        /// Runs the script on the pipeline's thread and prints what it writes as it comes.
        /// </summary>
        private static int Run(string script)
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.HostOutput = Console.Out;
                runspace.Open();
                using (Pipeline pipeline = runspace.CreatePipeline(script))
                using (var ended = new ManualResetEvent(false))
                {
                    pipeline.Output.DataReady += (s, e) =>
                    {
                        foreach (PSObject o in pipeline.Output.NonBlockingRead())
                        {
                            ScriptExecutor.WriteText(Console.Out, o);
                        }
                    };
                    pipeline.Error.DataReady += (s, e) =>
                    {
                        foreach (object o in pipeline.Error.NonBlockingRead())
                        {
                            Console.Error.WriteLine(ScriptExecutor.Describe((ErrorRecord)o));
                        }
                    };
                    pipeline.StateChanged += (s, e) =>
                    {
                        PipelineState state = e.PipelineStateInfo.State;
                        if (state == PipelineState.Completed || state == PipelineState.Stopped || state == PipelineState.Failed)
                        {
                            ended.Set();
                        }
                    };
                    pipeline.Input.Close();
                    pipeline.InvokeAsync();
                    ended.WaitOne();
                    Console.Out.Flush();

                    PipelineStateInfo info = pipeline.PipelineStateInfo;
                    if (info.State != PipelineState.Failed)
                    {
                        return 0;
                    }

                    var terminating = info.Reason as RuntimeException;
                    Console.Error.WriteLine(terminating != null ? ScriptExecutor.Describe(terminating.ErrorRecord) : info.Reason.ToString());
                    return 1;
                }
            }
        }

        /// <summary>
        /// True when the option is a prefix of the name, at least minimum characters long.
        /// </summary>
        private static bool Is(string option, string name, int minimum)
        {
            return option.Length >= minimum && name.StartsWith(option, StringComparison.OrdinalIgnoreCase);
        }

        private static string Join(string[] args, int start)
        {
            return start < args.Length ? string.Join(" ", args, start, args.Length - start) : null;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
