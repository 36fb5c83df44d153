/*
 * Defines two serializable exceptions for registry reads. Each has a constructor that builds an
 * invariant-culture message from the hive, key path and value name, plus the standard constructor
 * set. RegistrySettings.Read throws the missing exception when a required value is absent, and a
 * string default makes an empty string count as absent. It throws the format exception when the
 * stored value cannot be cast to the requested type; StringToGuid also throws it when the value is
 * not a GUID.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.IO
{
    /*
     * Compliant exception implementation explained here:
     * http://msdn.microsoft.com/en-us/library/87cdya3t.aspx
     * 
     * Entire class based on that snippet
     */
    [Serializable]
    public class RegistryValueFormatException : Exception
    {
        /// <summary>
        /// The value name comes first, then hive:key; for example, name Port, hive LocalMachine and
        /// root Software\App give "The registry value Port on the key LocalMachine:Software\App has
        /// an invalid format."
        /// </summary>
        public RegistryValueFormatException(string hive, string root, string name) :
            base(String.Format(CultureInfo.InvariantCulture, "The registry value {0} " +
                                "on the key {1}:{2} has an invalid format.", name, hive, root))
        {
        }

        #region Exception Constructors 

        public RegistryValueFormatException()
        {
        }

        public RegistryValueFormatException(string message) : base(message)
        {
        }

        public RegistryValueFormatException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// The deserialization constructor lets the exception round-trip through serialization; it
        /// restores no fields of its own.
        /// </summary>
        protected RegistryValueFormatException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        #endregion
    }

    [Serializable]
    public class RegistryValueMissingException : Exception
    {
        public RegistryValueMissingException(string hive, string root, string name) :
            base(String.Format(CultureInfo.InvariantCulture, "The required registry value {0} " +
                                "on the key {1}:{2} is missing.", name, hive, root))
        {
        }

        #region Exception Constructors 

        public RegistryValueMissingException()
        {
        }

        public RegistryValueMissingException(string message) : base(message)
        {
        }

        public RegistryValueMissingException(string message, Exception inner) : base(message, inner)
        {
        }

        protected RegistryValueMissingException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        #endregion
    }
}
