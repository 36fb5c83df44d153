/*
 * Turns any value into a log string by finding a registered type logger for it. It tries the exact
 * runtime type first, then that type's interfaces, then the type's own public ToString, then the
 * same steps on each base type. Four loggers are registered at construction, and the collection
 * logger receives this instance so collection items resolve through the same registry. A null
 * gives "[NULL]", and any exception from a logger gives "[UNKNOWN]".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Reflection;

namespace Dalnovik.Diagnostics
{
    public class TypeLogger
    {
        // Data retrieval.
        private readonly IDictionary<Type, ITypeLogger> _typeLoggers = new Dictionary<Type, ITypeLogger>();

        #region Constructors

        /// <summary>
        /// Instantiate a new default instance of this class. 
        /// </summary>
        public TypeLogger()
        {
            this.RegisterTypeLogger(new DirectoryEntryLogger());
            this.RegisterTypeLogger(new SearchResultEntryLogger());
            this.RegisterTypeLogger(new DateTimeLogger());

            this.RegisterTypeLogger(new CollectionLogger(this));
        }

        #endregion Constructors

        #region Implementation

        public string GetTypeLog(object parameter, int logLevel)
        {
            if (parameter == null)
            {
                return "[NULL]";
            }

            return GetTypeLog(parameter, logLevel, parameter.GetType());
        }

        private string GetTypeLog(object parameter, int logLevel, Type typeToTry)
        {
            try
            {
                if (typeToTry == null)
                {
                    return parameter.ToString();
                }

                if (_typeLoggers.ContainsKey(typeToTry))
                {
                    return _typeLoggers[typeToTry].ToString(parameter, logLevel);
                }

                foreach (var t in typeToTry.GetInterfaces())
                {
                    if (!_typeLoggers.ContainsKey(t)) continue;

                    return _typeLoggers[t].ToString(parameter, logLevel);
                }

                // Example: an int has no registered type or interface but declares ToString, so it
                // prints as its value. A List reaches CollectionLogger through ICollection before
                // this check.
                if (typeToTry.GetMethod("ToString",
                                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public,
                                        null, Type.EmptyTypes, null) != null)
                {
                    return parameter.ToString();
                }

                // Object declares ToString, so the walk normally ends there; a null base type
                // falls back to ToString.
                return GetTypeLog(parameter, logLevel, typeToTry.BaseType);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                return "[UNKNOWN]";
            }
        }

        private void RegisterTypeLogger<T>(ITypeLogger<T> typeLogger)
        {
            // Dictionary.Add rejects a second logger for the same type with ArgumentException.
            _typeLoggers.Add(typeof(T), (ITypeLogger)typeLogger);
        }

        #endregion Implementation
    }
}
