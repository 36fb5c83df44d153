/*
 * Holds a saved command: its registry Id, display name, scope flag, the CommandInstance to run and
 * the Target it runs against. One constructor builds a blank new entry, one rebuilds an entry from
 * a stored command line, and one wraps an instance and target built elsewhere. An empty Guid marks
 * an entry that has not been saved yet.
 */
using System;

namespace Dalnovik.Adx.UI
{
    using Dalnovik.Adx.UI.PowerShellParser;
    using System.Linq;
    using Dalnovik.Adx.UI.Properties;

    internal class PinnedCommand
    {
        public PinnedCommand(string name, bool allUsers)
        {
            Id = Guid.Empty;
            Name = name;
            AllUsers = allUsers;
            // A blank entry starts on the first loaded command definition, with all of its
            // parameters at their defaults.
            CommandInstance = new CommandInstance(CommandLoader.Instance.CommandDefinitions[0]);
            Target = new Target(null, true, null);
        }

        public PinnedCommand(Guid id, string name, string commandLine, bool allUsers)
        {
            Id = id;
            Name = name;
            AllUsers = allUsers;
            // The stored text is parsed into a pipeline whose element at index 1 is taken as the
            // command call. Its name selects the definition case-insensitively, and First throws
            // if no definition has that name.
            var pipeline = Parser.ParsePowerShellCommandLine(commandLine);
            var commandCall = pipeline[1];
            var command = CommandLoader.Instance.CommandDefinitions.Where(c => string.Compare(c.Name, commandCall.Name, StringComparison.OrdinalIgnoreCase) == 0).First();
            CommandInstance = new CommandInstance(command, commandCall);

            // The target is rebuilt from the same parsed pipeline.
            Target = Target.CreateTarget(null, pipeline);
        }

        public PinnedCommand(string displayName, CommandInstance command, Target target)
        {

            Id = Guid.Empty;
            Name = displayName;
            AllUsers = false;
            CommandInstance = command;

            Target = target;

        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool AllUsers { get; set; }
        public CommandInstance CommandInstance { get; set; }
        public Target Target { get; private set; }

        public bool IsNew
        {
            get
            {
                return Id == Guid.Empty;
            }
        }

        public string TypeDisplayName
        {
            get
            {
                if (!AllUsers)
                    return string.Empty;
                
                return "(" + Resources.Caption_AllUsers + ")";
            }
        }
    }
}
