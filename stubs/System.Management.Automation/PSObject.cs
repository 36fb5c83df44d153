// Stands in for PSObject and note properties of Windows PowerShell's System.Management.Automation: an object
// that travels the pipeline with extra named values attached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace System.Management.Automation
{
    /// <summary>
    /// Wraps an object and carries note properties beside the object's own public properties.
    /// </summary>
    public class PSObject
    {
        private readonly object _immediateBaseObject;

        public PSObject(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            _immediateBaseObject = obj;
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        /// <summary>
        /// The wrapped object; a PSObject wrapping a PSObject gives the innermost object.
        /// </summary>
        public object BaseObject
        {
            get
            {
                var inner = _immediateBaseObject as PSObject;
                return inner != null ? inner.BaseObject : _immediateBaseObject;
            }
        }

        /// <summary>
        /// The note properties added to this object. (The wrapped object's own properties are found
        /// by name when binding, but are not listed here.)
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        public override string ToString()
        {
            return BaseObject.ToString();
        }

        /// <summary>
        /// The object itself when it is a PSObject, else a new wrapper.
        /// </summary>
        internal static PSObject AsPSObject(object obj)
        {
            return obj as PSObject ?? new PSObject(obj);
        }

        /// <summary>
        /// Finds a property by name, ignoring case: a note property first, then a public property of
        /// the base object. False when there is none.
        /// </summary>
        internal static bool TryGetPropertyValue(object obj, string name, out object value)
        {
            var psObject = obj as PSObject;
            if (psObject != null)
            {
                foreach (PSPropertyInfo property in psObject.Properties)
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = property.Value;
                        return true;
                    }
                }

                obj = psObject.BaseObject;
            }

            // A property hidden with "new" is listed once for each declaring class; the first is taken.
            foreach (PropertyInfo info in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase) && info.GetIndexParameters().Length == 0)
                {
                    value = info.GetValue(obj, null);
                    return true;
                }
            }

            value = null;
            return false;
        }
    }

    /// <summary>
    /// A named value of a PSObject.
    /// </summary>
    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; set; }
    }

    /// <summary>
    /// A property that holds a value of its own.
    /// </summary>
    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A property needs a name.", "name");
            }

            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }

    /// <summary>
    /// The members of a PSObject, in the order they were added; names are unique, ignoring case.
    /// </summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> _members = new List<T>();

        internal PSMemberInfoCollection()
        {
        }

        /// <summary>
        /// Throws when a member of the same name is already there.
        /// </summary>
        public void Add(T member)
        {
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            if (_members.Exists(m => string.Equals(m.Name, member.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("The member \"" + member.Name + "\" already exists.");
            }

            _members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
