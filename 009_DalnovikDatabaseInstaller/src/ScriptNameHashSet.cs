/*
 * Records the object names of scripts that have run. Names are stored upper-cased so lookups
 * ignore case; only the keys matter, and the values stay null.
 */
using System;
using System.Collections.Generic;

namespace Dalnovik.DatabaseInstaller
{
    internal class ScriptNameHashSet
    {
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();

        public void Add(Script script)
        {
            // A repeated object name, in any letter case, throws instead of being ignored, so two
            // resources with the same object name cannot both run.
            if(this.Contains(script.ObjectName))
            {
                throw new ArgumentException(string.Format("A script with the name '{0}' has already been added to the script collection. Scripts must have unique names.", script.ObjectName));
            }

            this.scripts.Add(script.ObjectName.ToUpperInvariant(), null);
        }

        public bool Contains(string objectName)
        {
            return scripts.ContainsKey(objectName.ToUpperInvariant());
        }
    }
}
