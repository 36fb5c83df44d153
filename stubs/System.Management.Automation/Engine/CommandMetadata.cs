// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): what a cmdlet class
// declares, read once by reflection: its name, parameter sets and parameters.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Management.Automation
{
    /// <summary>
    /// A cmdlet's name, its parameters (its public [Parameter] properties and the common parameters)
    /// and the parameter sets they name.
    /// </summary>
    internal sealed class CommandMetadata
    {
        private static readonly ConcurrentDictionary<Type, CommandMetadata> Cache = new ConcurrentDictionary<Type, CommandMetadata>();

        private CommandMetadata(Type type)
        {
            var attribute = (CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute));
            if (attribute == null || !typeof(Cmdlet).IsAssignableFrom(type))
            {
                throw new ArgumentException(type.FullName + " is not a cmdlet.");
            }

            Type = type;
            Name = attribute.VerbName + "-" + attribute.NounName;
            DefaultSet = attribute.DefaultParameterSetName;
            Parameters = new List<ParameterMetadata>();

            // A property hidden with "new" shows up once for each class that declares it; the most
            // derived one is the parameter.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo hiding = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name == property.Name && p.DeclaringType.IsSubclassOf(property.DeclaringType))
                    .FirstOrDefault();
                ParameterAttribute[] sets = property.GetCustomAttributes(typeof(ParameterAttribute), true).Cast<ParameterAttribute>().ToArray();
                if (hiding == null && sets.Length > 0)
                {
                    Parameters.Add(new ParameterMetadata(property, sets));
                }
            }

            SetNames = Parameters.SelectMany(p => p.Sets.Keys).Where(s => s != ParameterAttribute.AllParameterSets).Distinct().ToList();
            if (SetNames.Count == 0)
            {
                SetNames.Add(ParameterAttribute.AllParameterSets);
            }

            Parameters.Add(ParameterMetadata.Common("ErrorAction", typeof(ActionPreference), "EA"));
            Parameters.Add(ParameterMetadata.Common("Verbose", typeof(SwitchParameter), "vb"));
            Parameters.Add(ParameterMetadata.Common("Debug", typeof(SwitchParameter), "db"));
            if (attribute.SupportsShouldProcess)
            {
                Parameters.Add(ParameterMetadata.Common("WhatIf", typeof(SwitchParameter), "wi"));
            }
        }

        public Type Type { get; private set; }

        /// <summary>
        /// "Verb-Noun".
        /// </summary>
        public string Name { get; private set; }

        public string DefaultSet { get; private set; }

        public List<ParameterMetadata> Parameters { get; private set; }

        /// <summary>
        /// The named sets in the order the parameters name them, or only "__AllParameterSets".
        /// </summary>
        public List<string> SetNames { get; private set; }

        public static CommandMetadata Get(Type type)
        {
            return Cache.GetOrAdd(type, t => new CommandMetadata(t));
        }
    }

    /// <summary>
    /// One parameter: its names, type, the sets it belongs to, and its transformations and
    /// validations.
    /// </summary>
    internal sealed class ParameterMetadata
    {
        public ParameterMetadata(PropertyInfo property, ParameterAttribute[] sets)
        {
            Property = property;
            Name = property.Name;
            Type = property.PropertyType;
            var alias = (AliasAttribute)Attribute.GetCustomAttribute(property, typeof(AliasAttribute));
            Aliases = alias != null ? alias.AliasNames : new string[0];
            Sets = new Dictionary<string, ParameterAttribute>();
            foreach (ParameterAttribute set in sets)
            {
                Sets[set.ParameterSetName ?? ParameterAttribute.AllParameterSets] = set;
            }

            object[] attributes = property.GetCustomAttributes(true);
            Transformations = attributes.OfType<ArgumentTransformationAttribute>().ToArray();
            Validators = attributes.OfType<IArgumentValidator>().ToArray();
        }

        private ParameterMetadata(string name, Type type, string alias)
        {
            Name = name;
            Type = type;
            Aliases = new[] { alias };
            Sets = new Dictionary<string, ParameterAttribute> { { ParameterAttribute.AllParameterSets, new ParameterAttribute() } };
            Transformations = new ArgumentTransformationAttribute[0];
            Validators = new IArgumentValidator[0];
        }

        public string Name { get; private set; }

        public string[] Aliases { get; private set; }

        public Type Type { get; private set; }

        /// <summary>
        /// Null for a common parameter, which the command processor keeps itself.
        /// </summary>
        public PropertyInfo Property { get; private set; }

        /// <summary>
        /// The parameter's attribute for each set it names ("__AllParameterSets" for all sets).
        /// </summary>
        public Dictionary<string, ParameterAttribute> Sets { get; private set; }

        public ArgumentTransformationAttribute[] Transformations { get; private set; }

        public IArgumentValidator[] Validators { get; private set; }

        public bool IsSwitch
        {
            get { return Type == typeof(SwitchParameter); }
        }

        public static ParameterMetadata Common(string name, Type type, string alias)
        {
            return new ParameterMetadata(name, type, alias);
        }

        /// <summary>
        /// The parameter's attribute in a set, or null when it is not in that set.
        /// </summary>
        public ParameterAttribute In(string set)
        {
            ParameterAttribute attribute;
            if (Sets.TryGetValue(set, out attribute) || Sets.TryGetValue(ParameterAttribute.AllParameterSets, out attribute))
            {
                return attribute;
            }

            return null;
        }

        /// <summary>
        /// True when the name or an alias is the given name, ignoring case.
        /// </summary>
        public bool IsNamed(string name)
        {
            return string.Equals(Name, name, StringComparison.OrdinalIgnoreCase)
                || Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the name or an alias starts with the given text, ignoring case.
        /// </summary>
        public bool StartsWith(string prefix)
        {
            return Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || Aliases.Any(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// What a command does with a non-terminating error (-ErrorAction; 0, 1 and 2 name the same).
    /// </summary>
    internal enum ActionPreference
    {
        SilentlyContinue,
        Stop,
        Continue
    }
}
