/*
 * Loads cmdlet help from the MAML XML file next to a cmdlet assembly and returns it by cmdlet
 * name. GetCmdletHelpInfo builds the help file path from the assembly path, and LoadHelpFile
 * parses each such file at most once. The parse walks the command elements, then each command's
 * description paragraphs, then its parameter elements. Each step reads through a subtree reader.
 * Results from every loaded file collect in one shared dictionary, so a cmdlet name seen in an
 * earlier file keeps its first entry.
 */
namespace Dalnovik.Adx.UI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using Dalnovik.Diagnostics;

    internal class PowerShellHelpParser
    {
        /// <summary>
        /// Keyed by command name with the default ordinal, case-sensitive comparer, and holds
        /// entries from every file parsed so far.
        /// </summary>
        private readonly Dictionary<string, CmdletHelpInfo> _cmdletHelpDictionary = new Dictionary<string, CmdletHelpInfo>();
        /// <summary>
        /// A path is added only after parsing finishes, so a parse that throws is tried again on
        /// the next request.
        /// </summary>
        private readonly HashSet<string> _loadedFiles = new HashSet<string>();

        private const string CommandNamespace = "http://schemas.microsoft.com/maml/dev/command/2004/10";
        private const string MamlNamespace = "http://schemas.microsoft.com/maml/2004/10";

        /// <summary>
        /// Gets the command XML help information. The information is loaded from the
        /// xml help file that belongs to the assembly containing the cmdlets.
        /// </summary>
        /// <param name="path">The file path of the assembly containing the cmdlets</param>
        /// <param name="name">The cmdlet name.</param>
        /// <returns>The help information for the cmdlet.</returns>
        public CmdletHelpInfo GetCmdletHelpInfo(string path, string name)
        {
            Tracer.LogEntrance(path, name);

            this.LoadHelpFile(path);
            // An unknown name gets a new help object with an empty description and no parameters;
            // it is not stored, so each miss returns a fresh instance.
            CmdletHelpInfo result = this._cmdletHelpDictionary.ContainsKey(name)
                                               ? this._cmdletHelpDictionary[name]
                                               : new CmdletHelpInfo(string.Empty);

            Tracer.LogExit(result);
            return result;
        }

        private void LoadHelpFile(string assemblyPath)
        {
            Tracer.LogEntrance(assemblyPath);

            // For example, C:\x\Cmds.dll becomes C:\x\Cmds.dll-help.xml.
            string helpFilePath = assemblyPath + "-help.xml";
            if (File.Exists(helpFilePath))
            {
                // Make sure the file is only parsed once.
                if (!this._loadedFiles.Contains(helpFilePath))
                {
                    this.AddCmdletHelpInfoToDictionary(helpFilePath);
                    this._loadedFiles.Add(helpFilePath);
                }
            }
            else
            {
                // A missing file is not recorded, so this check and log repeat on every request.
                string log = string.Format(CultureInfo.InvariantCulture, "Assembly help file missing. {0}", helpFilePath);
                Tracer.Log(log);
            }

            Tracer.LogExit();
        }

        private void AddCmdletHelpInfoToDictionary(string helpFilePath)
        {
            Tracer.LogEntrance(helpFilePath);

            using (var reader = new XmlTextReader(helpFilePath))
            {
                // With a null resolver the reader does not fetch external DTDs or entities that
                // the file refers to.
                reader.XmlResolver = null;
                if (reader.ReadToDescendant("command", CommandNamespace))
                {
                    do
                    {
                        // Disposing ReadCommand's subtree reader leaves this reader on the
                        // command's end tag, which lets ReadToNextSibling reach the next command.
                        ReadCommand(reader);
                    }
                    while (reader.ReadToNextSibling("command", CommandNamespace));
                }
            }

            Tracer.LogExit();
        }

        private void ReadCommand(XmlReader reader)
        {
            Tracer.LogEntrance(reader);

            using (var commandReader = reader.ReadSubtree())
            {
                commandReader.ReadToDescendant("name", CommandNamespace);
                string commandName = commandReader.ReadElementString("name", CommandNamespace).Trim();
                Tracer.Log("Command: " + commandName);

                var descriptionBuilder = new StringBuilder();
                // The first maml:description after the name is skipped, and the text comes from
                // the second one.
                commandReader.ReadToFollowing("description", MamlNamespace);
                if (commandReader.ReadToFollowing("description", MamlNamespace)
                    && commandReader.ReadToDescendant("para", MamlNamespace))
                {
                    do
                    {
                        // Each trimmed paragraph is followed by a blank line, and the final Trim
                        // drops the last one, so paras "A" and "B" become "A", a blank line, then
                        // "B".
                        descriptionBuilder.AppendLine(commandReader.ReadElementString("para", MamlNamespace).Trim());
                        descriptionBuilder.AppendLine();
                    }
                    while (commandReader.ReadToNextSibling("para", MamlNamespace));
                }
                string decription = descriptionBuilder.ToString().Trim();

                var info = new CmdletHelpInfo(decription);
                // For a duplicate command name the first entry wins, and the later command's
                // parameters are never read.
                if (!this._cmdletHelpDictionary.ContainsKey(commandName))
                {
                    this._cmdletHelpDictionary.Add(commandName, info);

                    if (commandReader.ReadToFollowing("parameters", CommandNamespace))
                    {
                        ReadParameters(commandReader, info);
                    }
                }
            }

            Tracer.LogExit();
        }

        private static void ReadParameters(XmlReader reader, CmdletHelpInfo info)
        {
            using (var parameterReader = reader.ReadSubtree())
            {
                if (parameterReader.ReadToDescendant("parameter", CommandNamespace))
                {
                    do
                    {
                        ReadParameter(parameterReader, info);
                    }
                    while (parameterReader.ReadToNextSibling("parameter", CommandNamespace));
                }
            }
        }

        private static void ReadParameter(XmlReader reader, CmdletHelpInfo info)
        {
            using (var parameterReader = reader.ReadSubtree())
            {
                parameterReader.ReadToDescendant("name", MamlNamespace);
                // Unlike the command name, this name is not trimmed, so lookups must match its
                // whitespace exactly.
                string parameterName = parameterReader.ReadElementString("name", MamlNamespace);
                Tracer.Log("Parameter: " + parameterName);

                parameterReader.ReadToNextSibling("description", MamlNamespace);
                parameterReader.ReadToDescendant("para", MamlNamespace);
                var builder = new StringBuilder();
                do
                {
                    builder.AppendLine(parameterReader.ReadElementString("para", MamlNamespace));
                    builder.AppendLine();
                    string parameterDescription = builder.ToString().Trim();
                    // Rewritten after each paragraph with the text so far, so after the loop it
                    // holds all paragraphs; a repeated parameter name replaces the earlier text.
                    info[parameterName] = parameterDescription;
                }
                while (parameterReader.ReadToNextSibling("para", MamlNamespace));
            }
        }
    }
}
