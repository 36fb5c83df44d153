// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): runs the statements of a
// parsed script. Each pipeline streams: every object a command writes goes straight to the next command's
// ProcessRecord. A terminating error ends the whole script.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs statements in order on the calling thread.
    /// </summary>
    internal static class ScriptExecutor
    {
        public static void Run(PipelineContext context, ScriptAst script, Streams streams)
        {
            context.Thread = Thread.CurrentThread;
            foreach (PipelineAst statement in script.Statements)
            {
                context.ThrowIfStopping();
                if (statement.RedirectPath != null)
                {
                    RunRedirected(context, statement, streams);
                }
                else
                {
                    RunStatement(context, statement, streams);
                }
            }

            if (context.Failure != null)
            {
                throw context.Failure;
            }
        }

        /// <summary>
        /// '*> file' writes the statement's output, errors and host messages to the file, one line
        /// each (UTF-8); '*>> file' appends.
        /// </summary>
        private static void RunRedirected(PipelineContext context, PipelineAst statement, Streams streams)
        {
            using (var writer = new StreamWriter(statement.RedirectPath, statement.RedirectAppend, new UTF8Encoding(false)))
            {
                var toFile = new Streams(o => WriteText(writer, o), r => writer.WriteLine(Describe(r)), writer.WriteLine);
                RunStatement(context, statement, toFile);
            }
        }

        private static void RunStatement(PipelineContext context, PipelineAst statement, Streams streams)
        {
            if (statement.Head == null && statement.Commands.Count == 1 && statement.Commands[0].Name.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                RunScriptFile(context, statement.Commands[0], streams);
                return;
            }

            var processors = new List<CommandProcessor>();
            foreach (CommandAst command in statement.Commands)
            {
                processors.Add(CreateProcessor(context, command.Name, streams));
            }

            for (int i = 0; i < processors.Count; i++)
            {
                processors[i].Downstream = i + 1 < processors.Count ? (Action<object>)processors[i + 1].Process : streams.Output;
                processors[i].BindArguments(GetArguments(context, statement.Commands[i]), i > 0 || statement.Head != null);
            }

            foreach (CommandProcessor processor in processors)
            {
                processor.Begin();
            }

            if (statement.Head != null)
            {
                Action<object> first = processors.Count > 0 ? (Action<object>)processors[0].Process : streams.Output;
                foreach (object value in Enumerate(statement.Head.Evaluate(context)))
                {
                    context.ThrowIfStopping();
                    first(value);
                }
            }
            else
            {
                processors[0].ProcessWithoutInput();
            }

            foreach (CommandProcessor processor in processors)
            {
                processor.End();
            }

            context.ThrowIfStopping();
        }

        /// <summary>
        /// A statement that is only "path.ps1" runs the file's statements in its place.
        /// </summary>
        private static void RunScriptFile(PipelineContext context, CommandAst command, Streams streams)
        {
            if (command.Arguments.Count > 0)
            {
                throw RuntimeException.Create("A script file takes no arguments in this engine: " + command.Name, "ScriptArguments", ErrorCategory.InvalidArgument, command.Name);
            }

            if (!File.Exists(command.Name))
            {
                throw RuntimeException.Create("The script file '" + command.Name + "' does not exist.", "CommandNotFoundException", ErrorCategory.ObjectNotFound, command.Name);
            }

            foreach (PipelineAst statement in Parser.Parse(File.ReadAllText(command.Name)).Statements)
            {
                context.ThrowIfStopping();
                if (statement.RedirectPath != null)
                {
                    RunRedirected(context, statement, streams);
                }
                else
                {
                    RunStatement(context, statement, streams);
                }
            }
        }

        private static CommandProcessor CreateProcessor(PipelineContext context, string name, Streams streams)
        {
            Type type = context.Runspace.RunspaceConfiguration.FindCommand(name);
            if (type == null)
            {
                var error = RuntimeException.Create("The term '" + name + "' is not recognized as the name of a cmdlet. Check the spelling of the name, or that its snap-in was added with Add-PSSnapIn.", "CommandNotFoundException", ErrorCategory.ObjectNotFound, name);
                context.Fail(error);
                throw error;
            }

            try
            {
                return new CommandProcessor(context, type, streams);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                var error = new RuntimeException(new ErrorRecord(e.InnerException, "CmdletCreation", ErrorCategory.NotSpecified, name));
                context.Fail(error);
                throw error;
            }
        }

        private static List<CommandArgument> GetArguments(PipelineContext context, CommandAst command)
        {
            var arguments = new List<CommandArgument>();
            foreach (ArgumentAst argument in command.Arguments)
            {
                object value = argument.Value == null ? null : argument.Value.Evaluate(context);
                if (value is IEnumerable<object> && !(value is object[]))
                {
                    // $input given as an argument is read to the end.
                    value = ((IEnumerable<object>)value).ToArray();
                }

                arguments.Add(new CommandArgument { ParameterName = argument.ParameterName, HasValue = argument.Value != null, Value = value });
            }

            return arguments;
        }

        /// <summary>
        /// A leading collection sends its elements one by one; any other value is sent as it is.
        /// </summary>
        private static IEnumerable Enumerate(object value)
        {
            var collection = value as IEnumerable;
            return collection != null && !(value is string) ? collection : new[] { value };
        }

        /// <summary>
        /// Writes an output object's string form on a line of its own; null writes nothing.
        /// </summary>
        internal static void WriteText(TextWriter writer, object value)
        {
            if (value != null)
            {
                writer.WriteLine(Converter.ToText(value));
            }
        }

        /// <summary>
        /// An error record as a host shows it: the command, the message and the error id.
        /// </summary>
        internal static string Describe(ErrorRecord record)
        {
            string prefix = record.CommandName != null ? record.CommandName + " : " : string.Empty;
            return prefix + record.Exception.Message + Environment.NewLine + "    + FullyQualifiedErrorId : " + record.FullyQualifiedErrorId;
        }
    }
}
