// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): the parser of the small
// script language the project's scripts use. Statements are pipelines separated by newlines or ';'; '#' starts a
// comment. A pipeline is an optional leading value ($input, 'a','b', ...) followed by commands joined with '|',
// and may end with '*> file' or '*>> file'. Arguments are -Name, -Name:value, -Name value and values: 'single'
// ('' escapes '), "double" (`x and "" escape; no variable expansion), $true, $false, $null, $input, bare words
// (integers and decimals, also negative, become numbers) and comma lists of these.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Management.Automation
{
    /// <summary>
    /// A script: its statements in order.
    /// </summary>
    internal sealed class ScriptAst
    {
        public ScriptAst()
        {
            Statements = new List<PipelineAst>();
        }

        public List<PipelineAst> Statements { get; private set; }
    }

    /// <summary>
    /// One statement: a leading value or none, the commands, and an optional redirection of every
    /// stream to a file.
    /// </summary>
    internal sealed class PipelineAst
    {
        public PipelineAst()
        {
            Commands = new List<CommandAst>();
        }

        public ExpressionAst Head { get; set; }

        public List<CommandAst> Commands { get; private set; }

        public string RedirectPath { get; set; }

        public bool RedirectAppend { get; set; }
    }

    /// <summary>
    /// A command name and its arguments.
    /// </summary>
    internal sealed class CommandAst
    {
        public CommandAst(string name)
        {
            Name = name;
            Arguments = new List<ArgumentAst>();
        }

        public string Name { get; private set; }

        public List<ArgumentAst> Arguments { get; private set; }
    }

    /// <summary>
    /// A parameter name (with or without a ':' value) or a positional value.
    /// </summary>
    internal sealed class ArgumentAst
    {
        public string ParameterName { get; set; }

        public ExpressionAst Value { get; set; }
    }

    /// <summary>
    /// A value: a constant, a variable or a comma list.
    /// </summary>
    internal sealed class ExpressionAst
    {
        public object Constant { get; set; }

        /// <summary>
        /// "true", "false", "null" or "input" for a variable, else null.
        /// </summary>
        public string Variable { get; set; }

        /// <summary>
        /// The elements of a comma list, else null.
        /// </summary>
        public List<ExpressionAst> Elements { get; set; }

        /// <summary>
        /// The value; $input gives the pipeline input as it comes, a comma list an object[].
        /// </summary>
        public object Evaluate(PipelineContext context)
        {
            if (Elements != null)
            {
                var values = new List<object>();
                foreach (ExpressionAst element in Elements)
                {
                    values.Add(element.Evaluate(context));
                }

                return values.ToArray();
            }

            switch (Variable)
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "input":
                    return context.Input;
                case "null":
                    return null;
                default:
                    return Constant;
            }
        }
    }

    /// <summary>
    /// Turns script text into a ScriptAst; a syntax error is a terminating ParserError.
    /// </summary>
    internal sealed class Parser
    {
        private readonly string _text;
        private int _position;

        private Parser(string text)
        {
            _text = text;
        }

        private char Current
        {
            get { return _position < _text.Length ? _text[_position] : '\0'; }
        }

        private bool AtEnd
        {
            get { return _position >= _text.Length; }
        }

        public static ScriptAst Parse(string text)
        {
            return new Parser(text).ParseScript();
        }

        private ScriptAst ParseScript()
        {
            var script = new ScriptAst();
            while (true)
            {
                SkipBlanks(true);
                while (Current == ';')
                {
                    _position++;
                    SkipBlanks(true);
                }

                if (AtEnd)
                {
                    return script;
                }

                script.Statements.Add(ParsePipeline());
                SkipBlanks(false);
                if (!AtEnd && Current != ';' && Current != '\n' && Current != '\r')
                {
                    throw Error("Unexpected token '" + Current + "'.");
                }
            }
        }

        private PipelineAst ParsePipeline()
        {
            var pipeline = new PipelineAst();
            if (StartsCommand())
            {
                pipeline.Commands.Add(ParseCommand());
            }
            else
            {
                pipeline.Head = ParseValueList();
            }

            while (true)
            {
                SkipBlanks(false);
                if (Current == '|')
                {
                    _position++;
                    SkipBlanks(true);
                    if (!StartsCommand())
                    {
                        throw Error("Expressions are only allowed as the first element of a pipeline.");
                    }

                    pipeline.Commands.Add(ParseCommand());
                }
                else if (LooksAt("*>"))
                {
                    _position += 2;
                    if (Current == '>')
                    {
                        pipeline.RedirectAppend = true;
                        _position++;
                    }

                    SkipBlanks(false);
                    ExpressionAst target = ParseValue();
                    if (!(target.Constant is string))
                    {
                        throw Error("A redirection needs a file name.");
                    }

                    pipeline.RedirectPath = (string)target.Constant;
                    return pipeline;
                }
                else
                {
                    return pipeline;
                }
            }
        }

        private CommandAst ParseCommand()
        {
            var command = new CommandAst(ReadBareWord());
            while (true)
            {
                SkipBlanks(false);
                if (AtEnd || Current == '|' || Current == ';' || Current == '\n' || Current == '\r' || LooksAt("*>"))
                {
                    return command;
                }

                if (Current == '-' && _position + 1 < _text.Length && (char.IsLetter(_text[_position + 1]) || _text[_position + 1] == '_' || _text[_position + 1] == '?'))
                {
                    _position++;
                    int start = _position;
                    while (!AtEnd && !char.IsWhiteSpace(Current) && ":,|;'\"".IndexOf(Current) < 0)
                    {
                        _position++;
                    }

                    var argument = new ArgumentAst { ParameterName = _text.Substring(start, _position - start) };
                    if (Current == ':')
                    {
                        _position++;
                        SkipBlanks(false);
                        if (AtEnd || Current == '|' || Current == ';' || Current == '\n' || Current == '\r')
                        {
                            throw Error("Missing a value after -" + argument.ParameterName + ":.");
                        }

                        argument.Value = ParseValueList();
                    }

                    command.Arguments.Add(argument);
                }
                else
                {
                    command.Arguments.Add(new ArgumentAst { Value = ParseValueList() });
                }
            }
        }

        /// <summary>
        /// A value, or a comma list of values (blanks and newlines may follow a comma).
        /// </summary>
        private ExpressionAst ParseValueList()
        {
            ExpressionAst first = ParseValue();
            var elements = new List<ExpressionAst> { first };
            while (true)
            {
                int mark = _position;
                SkipBlanks(false);
                if (Current != ',')
                {
                    _position = mark;
                    return elements.Count == 1 ? first : new ExpressionAst { Elements = elements };
                }

                _position++;
                SkipBlanks(true);
                elements.Add(ParseValue());
            }
        }

        private ExpressionAst ParseValue()
        {
            ExpressionAst value;
            if (Current == '\'')
            {
                value = new ExpressionAst { Constant = ReadSingleQuoted() };
            }
            else if (Current == '"')
            {
                value = new ExpressionAst { Constant = ReadDoubleQuoted() };
            }
            else if (Current == '$')
            {
                _position++;
                int start = _position;
                while (char.IsLetterOrDigit(Current) || Current == '_')
                {
                    _position++;
                }

                string name = _text.Substring(start, _position - start).ToLowerInvariant();
                if (name != "true" && name != "false" && name != "null" && name != "input")
                {
                    throw Error("The variable '$" + name + "' is not supported; only $true, $false, $null and $input are.");
                }

                value = new ExpressionAst { Variable = name };
            }
            else
            {
                string word = ReadBareWord();
                value = new ExpressionAst { Constant = ToNumber(word) ?? word };
            }

            if (!AtEnd && !char.IsWhiteSpace(Current) && ",|;".IndexOf(Current) < 0)
            {
                throw Error("Unexpected token '" + Current + "'.");
            }

            return value;
        }

        /// <summary>
        /// Up to a blank, ',', '|', ';' or a quote. Characters with another meaning in PowerShell
        /// cannot start one.
        /// </summary>
        private string ReadBareWord()
        {
            if (AtEnd || "(){}[]@&<>`,|;'\"".IndexOf(Current) >= 0 || char.IsWhiteSpace(Current))
            {
                throw Error(AtEnd ? "Unexpected end of script." : "Unexpected token '" + Current + "'; this engine supports only commands, parameters and simple values.");
            }

            int start = _position;
            while (!AtEnd && !char.IsWhiteSpace(Current) && ",|;'\"".IndexOf(Current) < 0)
            {
                _position++;
            }

            return _text.Substring(start, _position - start);
        }

        private string ReadSingleQuoted()
        {
            var value = new StringBuilder();
            _position++;
            while (true)
            {
                if (AtEnd)
                {
                    throw Error("The string is missing the terminator: '.");
                }

                if (Current == '\'')
                {
                    _position++;
                    if (Current != '\'')
                    {
                        return value.ToString();
                    }
                }

                value.Append(Current);
                _position++;
            }
        }

        private string ReadDoubleQuoted()
        {
            var value = new StringBuilder();
            _position++;
            while (true)
            {
                if (AtEnd)
                {
                    throw Error("The string is missing the terminator: \".");
                }

                char c = Current;
                _position++;
                if (c == '`' && !AtEnd)
                {
                    c = Current;
                    _position++;
                    c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == '0' ? '\0' : c;
                }
                else if (c == '"')
                {
                    if (Current != '"')
                    {
                        return value.ToString();
                    }

                    _position++;
                }

                value.Append(c);
            }
        }

        /// <summary>
        /// A command starts with a bare word that is not a number.
        /// </summary>
        private bool StartsCommand()
        {
            if (AtEnd || "'\"$".IndexOf(Current) >= 0)
            {
                return false;
            }

            int mark = _position;
            try
            {
                return ToNumber(ReadBareWord()) == null;
            }
            finally
            {
                _position = mark;
            }
        }

        /// <summary>
        /// An int (a long when larger, a double with a fraction) when the word is written the way the
        /// number prints, so "007" stays text; else null.
        /// </summary>
        private static object ToNumber(string word)
        {
            int i;
            long l;
            double d;
            if (int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i) && i.ToString(CultureInfo.InvariantCulture) == word)
            {
                return i;
            }

            if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l) && l.ToString(CultureInfo.InvariantCulture) == word)
            {
                return l;
            }

            if (word.Contains(".") && double.TryParse(word, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d) && d.ToString(CultureInfo.InvariantCulture) == word)
            {
                return d;
            }

            return null;
        }

        private bool LooksAt(string text)
        {
            return string.CompareOrdinal(_text, _position, text, 0, text.Length) == 0;
        }

        /// <summary>
        /// Skips blanks and comments; newlines too when asked.
        /// </summary>
        private void SkipBlanks(bool newlines)
        {
            while (!AtEnd)
            {
                if (Current == '#')
                {
                    while (!AtEnd && Current != '\n' && Current != '\r')
                    {
                        _position++;
                    }
                }
                else if (Current == ' ' || Current == '\t' || (newlines && (Current == '\n' || Current == '\r')))
                {
                    _position++;
                }
                else
                {
                    return;
                }
            }
        }

        private RuntimeException Error(string message)
        {
            int line = 1;
            int column = 1;
            for (int i = 0; i < _position && i < _text.Length; i++)
            {
                line = _text[i] == '\n' ? line + 1 : line;
                column = _text[i] == '\n' ? 1 : column + 1;
            }

            string text = string.Format(CultureInfo.InvariantCulture, "{0} At line:{1} char:{2}", message, line, column);
            return RuntimeException.Create(text, "ParseError", ErrorCategory.ParserError, null);
        }
    }
}
