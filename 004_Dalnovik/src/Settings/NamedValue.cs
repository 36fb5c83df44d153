using System;
using System.Text;
using System.Resources;

namespace Dalnovik.Settings
{
    /// <summary>
    /// Class that defines a special named value for use in a dialog
    /// </summary>
    /// <typeparam name="T">The type of the named value</typeparam>
    public class NamedValue<T>
    {
        /// <summary>
        /// The friendly name is resolved once, at construction, and does not follow later resource
        /// lookups.
        /// </summary>
        readonly string friendlyName;
        readonly T key;

        /// <summary>
        /// Construct a special named value using a value and resource manager
        /// </summary>
        /// <param name="value">The value</param>
        /// <param name="resourceManager">The resource manager</param>
        public NamedValue(T value, ResourceManager resourceManager)
        {
            // The lookup key is the type name and value joined by an underscore, e.g.
            // DayOfWeek.Monday gives "DayOfWeek_Monday".
            string resourceKey = String.Format("{0}_{1}", typeof(T).Name, value);
            string resourceValue = resourceManager.GetString(resourceKey);

            // A missing or empty resource falls back to the value's own text.
            if (String.IsNullOrEmpty(resourceValue))
            {
                resourceValue = value.ToString();
            }

            this.key = value;
            this.friendlyName = resourceValue;
        }

        /// <summary>
        /// A friendly name for the value, used in dialogs
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return this.friendlyName;
            }
        }

        /// <summary>
        /// The value
        /// </summary>
        public T Key
        {
            get { return this.key; }
        }

        /// <summary>
        /// Convert a named value into a readable string
        /// </summary>
        /// <returns>The name</returns>
        public override string ToString()
        {
            // Returning the friendly name lets list controls display it directly.
            return this.friendlyName;
        }
    }
}
