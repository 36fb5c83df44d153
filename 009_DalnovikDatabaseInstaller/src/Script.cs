/*
 * Wraps one embedded SQL resource: its full resource name, a short object name taken from it, and
 * content and dependency lists that are loaded lazily and cached. Dependencies are read from an
 * XML block such as <Dependencies><Dependency name="x"/></Dependencies> inside the script text.
 * CanExecute checks them against the names already executed, which is how ScriptExecutor orders
 * scripts across passes.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dalnovik.DatabaseInstaller
{
    using System;
    using System.Collections.Generic;
    using Dalnovik.Diagnostics;

    internal class Script : IComparable
    {
        /// <summary>
        /// Greedy and single-line, so a match runs from the first opening tag to the last closing
        /// tag, across line breaks.
        /// </summary>
        private static readonly Regex _dependencyRegEx = new Regex(@"<Dependencies>.*</Dependencies>", RegexOptions.Singleline);

        private readonly bool _hasDependencies;

        private string _content;

        private List<string> _dependencies;

        public Script(string fullName, bool hasDependencies)
        {
            this.FullName = fullName;
            _hasDependencies = hasDependencies;
            var splitted = FullName.Split('.');
            // The object name is the second-to-last dot-separated part, so "A.B.vwComputer.sql"
            // gives "vwComputer". A name with no dot is used whole, minus any ".sql".
            this.ObjectName = splitted.Length >= 2 ? splitted[splitted.Length - 2] : FullName.Replace(".sql", string.Empty);
        }

        public string ObjectName { get; private set; }

        public string FullName { get; private set; }

        public string Content
        {
            get
            {
                if (_content == null)
                {
                    _content = LoadContent();
                }

                return _content;
            }
        }

        private List<string> Dependencies
        {
            get
            {
                if (_dependencies == null)
                {
                    _dependencies = LoadDependencies();
                }

                return _dependencies;
            }
        }

        public int CompareTo(object obj)
        {
            // Orders scripts by FullName using culture-sensitive string comparison. obj must be a
            // Script, or the cast throws.
            return this.FullName.CompareTo(((Script)obj).FullName);
        }

        public override string ToString()
        {
            return ObjectName;
        }

        private List<string> LoadDependencies()
        {
            Tracer.LogEntrance();

            var dependencies = new List<string>();
            Match regexMatch = _dependencyRegEx.Match(Content);

            if (regexMatch.Success)
            {
                string xml = regexMatch.Value;
                // With XmlResolver set to null, the parser does not resolve external resources;
                // malformed XML makes LoadXml throw.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                XmlNodeList dependencyElements = doc.SelectNodes("/Dependencies/Dependency");

                if (dependencyElements != null)
                {
                    foreach (XmlNode dependency in dependencyElements)
                    {
                        // Each Dependency element needs a name attribute. The name ends up
                        // upper-cased, matching how ScriptNameHashSet stores executed names, so
                        // the comparison ignores case.
                        string dependencyName = dependency.Attributes["name"].Value.ToLowerInvariant();
                        dependencies.Add(dependencyName.ToUpperInvariant());
                    }
                }
            }

            Tracer.LogExit(dependencies);

            return dependencies;
        }

        private string LoadContent()
        {
            Tracer.LogEntrance();

            Assembly assembly = Assembly.GetExecutingAssembly();
            string scriptContent = string.Empty;

            using (Stream resourceStream = assembly.GetManifestResourceStream(this.FullName))
            {
                // A missing resource leaves the content as an empty string, which is cached like
                // any other content.
                if (resourceStream != null)
                {
                    var showScriptStream = new StreamReader(resourceStream);
                    scriptContent = showScriptStream.ReadToEnd();
                }
            }

            Tracer.LogExit(scriptContent);

            return scriptContent;
        }

        public bool CanExecute(ScriptNameHashSet executedScripts)
        {
            Tracer.LogEntrance(executedScripts);

            bool result = true;
            // Scripts created without the dependency flag never load their content here and are
            // always runnable.
            if (_hasDependencies)
            {
                foreach (string dependency in Dependencies)
                {
                    if (!executedScripts.Contains(dependency))
                    {
                        result = false;
                        break;
                    }
                }
            }

            Tracer.LogExit(result);
            return result;
        }
    }
}
