using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using Dalnovik.IO;
using Microsoft.Win32;

namespace Dalnovik.Diagnostics
{
    ///<summary>
    ///This static class can be used to get a trace of the program execution.
    ///Use <see cref="Enabled"/> and <see cref="TraceFile"/> to configure
    ///what is traced and where.
    ///</summary>
    public static class Tracer
    {
        #region Public properties
        private static Encoding _Encoding = Encoding.Unicode;

        /// <summary>
        /// Defines if the Tracer traces or not.
        /// </summary>
        /// <value>true if tracing is enabled,otherwise false</value>
        /// <remarks>When Enabled is true, Tracer writes messages to a file. 
        /// If the TraceFile property is never set, this property acts as if it is false.
        /// </remarks>
        /// <seealso cref="TraceFile"/>
        /// <seealso cref="InitializeTracing"/>
        public static bool Enabled
        {
            get
            {
                // The null check makes the AppDomain lookup run only until a value has been
                // cached.
                if (enabled == null)
                {
                    try
                    {
                        object trace = AppDomain.CurrentDomain.GetData(PropertyNameEnableTracing);
                        if (trace == null)
                        {
                            // Assigning through the setter caches false and also stores it in the
                            // AppDomain data.
                            Enabled = false; // Avoid traversing the above code on the next call, whose result cannot change later during the same program run.
                        }
                        else
                        {
                            enabled = (bool)trace;
                        }
                    }
                    catch
                    {
                    }
                }
                // If the lookup threw, enabled is still null and this cast throws
                // InvalidOperationException.
                return (bool)enabled;
            }
            set
            {
                enabled = value;

                // Storing the value in AppDomain data lets later reads in this domain see it even
                // after the cached field is reset.
                AppDomain.CurrentDomain.SetData(PropertyNameEnableTracing, value);
            }
        }

        /// <summary>
        /// The file name and path where the messages are written.
        /// </summary>
        /// <seealso cref="Enabled"/>
        public static string TraceFile
        {
            get
            {
                if (traceFile == null)
                {
                    try
                    {
                        // A null result is not cached, so every read repeats the lookup until a
                        // path is set.
                        traceFile = (string)AppDomain.CurrentDomain.GetData(PropertyNameTraceFile);
                        return traceFile;
                    }
                    catch
                    {
                    }
                }

                return traceFile;
            }
            set
            {
                traceFile = value;

                AppDomain.CurrentDomain.SetData(PropertyNameTraceFile, value);
            }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Turn the tracing on.
        /// </summary>
        /// <param name="enabled">True if tracing is wanted, false for no tracing</param>
        /// <param name="traceFile">Name and path to where the trace should be saved</param>
        /// <remarks>
        /// This method doesn't clear the previous trace file's content.
        /// </remarks>
        public static void InitializeTracing(bool enabled, string traceFile)
        {
            InitializeTracing(enabled, traceFile, false);
        }

        /// <summary>
        /// Turn the tracing on.
        /// </summary>
        /// <param name="enabled">Enables tracing if true</param>
        /// <param name="traceFile">Name and path to where the trace should be saved</param>
        /// <param name="clearTraceFile">If True, the trace file's contents is cleared when initializing tracing</param>
        /// <remarks>If clearTraceFile is set to false and there is already content in the trace file, the new trace will be appended at the end of the file.</remarks>
        public static void InitializeTracing(bool enabled, string traceFile, bool clearTraceFile)
        {
            InitializeTracing(enabled, traceFile, clearTraceFile, false);
        }

        /// <summary>
        /// Turn the tracing on.
        /// </summary>
        /// <param name="enabled">Enables tracing if true</param>
        /// <param name="traceFile">Name and path to where the trace should be saved</param>
        /// <param name="clearTraceFile">If True, the trace file's contents is cleared when initializing tracing</param>
        /// <param name="addExtraDebugInfo">If True, writes system configuration information to the start of the trace file</param>
        /// <remarks>If clearTraceFile is set to false and there is already content in the trace file, the new trace will be appended at the end of the file.</remarks>
        public static void InitializeTracing(bool enabled, string traceFile, bool clearTraceFile,
                                             bool addExtraDebugInfo)
        {
            if (clearTraceFile)
            {
                try
                {
                    // This takes the same lock as the writes, so the file is not deleted in the
                    // middle of a write; a failed delete is ignored.
                    lock (typeof(Tracer))
                    {
                        File.Delete(traceFile);
                    }
                }
                catch
                {}
            }

            // Both values must be set before TracingEnabled is checked, because it needs Enabled
            // and a non-empty TraceFile.
            config = null;
            writer = null;
            Enabled = enabled;
            TraceFile = traceFile;
            if (TracingEnabled)
            {
                WriteLineToTraceFile("");
                Log(MessageLoggingStart);
                WriteLineToTraceFile("");
            }
            // The extra information is written only when Enabled is true; a missing trace file
            // makes these writes fail silently.
            if (addExtraDebugInfo)
            {
                LogDiagnosticsInfo();
                WriteLineToTraceFile("");
            }
        }

        
        /// <summary>
        /// Turns on tracing through a <see cref="FileTraceWriter"/>, at the log level read from the
        /// value "Debug" under HKLM\<paramref name="registryRoot"/> and followed when it changes.
        /// </summary>
        /// <param name="registryRoot">Registry key of the product, below HKEY_LOCAL_MACHINE</param>
        /// <param name="traceFile">Name and path to where the trace should be saved</param>
        /// <param name="clearTraceFile">If True, a previous trace is moved to the backup file</param>
        public static void InitializeFileTracing(string registryRoot, string traceFile, bool clearTraceFile)
        {
            var listener = new RegistryKeyChangeListener(RegistryHive.LocalMachine, registryRoot, RegistryRedirectionMode.Windows64To64);
            InitializeFileTracing(new TracerConfig(registryRoot, listener), new FileWriterConfig(traceFile, clearTraceFile));
            listener.Start();
        }

        /// <summary>
        /// Turns on tracing through a <see cref="FileTraceWriter"/> at a fixed log level; the
        /// writer follows later changes of <paramref name="writerConfig"/>'s path.
        /// </summary>
        public static void InitializeFileTracing(int logLevel, FileWriterConfig writerConfig)
        {
            InitializeFileTracing(new TracerConfig(logLevel), writerConfig);
        }

        private static void InitializeFileTracing(TracerConfig tracerConfig, FileWriterConfig writerConfig)
        {
            config = tracerConfig;
            writer = new FileTraceWriter(writerConfig);
            Enabled = true;
        }

        #region assembly

        internal static string GetAssemblyName(Assembly a)
        {
            string name = "";
            try
            {
                name = a.FullName.Split(',')[0];
            }
            catch
            {
            }
            return name;
        }

        public static void LogDiagnosticsInfo()
        {
            if (!Enabled)
            {
                return;
            }
            

            // Each item has its own try block, so one failing lookup does not stop the items after
            // it.
            try
            {
                Log("WindowsIdentity.GetCurrent: '{0}'", WindowsIdentity.GetCurrent().Name);
            }
            catch
            {
            }
            try
            {
                Log("Thread.CurrentPrincipal.Identity: '{0}'", Thread.CurrentPrincipal.Identity.Name);
            }
            catch
            {
            }
            try
            {
                Log("App domain name: '{0}'", AppDomain.CurrentDomain.FriendlyName);
                Log("App domain id: '{0}'", AppDomain.CurrentDomain.Id);
            }
            catch
            {
            }
            try
            {
                Log("Computer name: '{0}'", Environment.MachineName);
            }
            catch
            {
            }
            try
            {
                Log("Domain: '{0}'", Environment.UserDomainName);
            }
            catch
            {
            }
            try
            {
                Log("Operating System: '{0}'", Environment.OSVersion.VersionString);
            }
            catch
            {
            }
            try
            {
                Log("Net version: '{0}'", Environment.Version.ToString());
            }
            catch
            {
            }
            try
            {
                // GetCallingAssembly here reports the assembly that called LogDiagnosticsInfo, not
                // this library.
                Log("Product name: '{0}'", Assembly.GetCallingAssembly().GetName().Name);
                Log("Product assembly version: '{0}'", Assembly.GetCallingAssembly().GetName().Version.ToString());
                FileVersionInfo fIV = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location);
                Log("Product file version: '{0}'", fIV.FileVersion);
            }
            catch
            {
            }
            try
            {
                Log("Dalnovik assembly version: '{0}'", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                FileVersionInfo fIV = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                Log("Dalnovik file version: '{0}'", fIV.FileVersion);
            }
            catch
            {
            }
        }

        #endregion


        #region const
        /// <summary>
        /// Returns "Type.Method" for methods and "Type Constructor" for constructors; any other
        /// kind of frame gives an empty string.
        /// </summary>
        private static string GetCallersName(StackFrame sf)
        {
            string name = "";
            if (sf.GetMethod() is ConstructorInfo)
            {
                ConstructorInfo mi = (ConstructorInfo)sf.GetMethod();
                name = mi.DeclaringType.Name + " " + mi.MemberType;
            }
            else if (sf.GetMethod() is MethodInfo)
            {
                MethodInfo mi = (MethodInfo)sf.GetMethod();
                name = mi.DeclaringType.Name + "." + mi.Name;
            }
            return name;
        }

        
        /// <summary>
        /// Logs the entrance to a function with a message and the given parameters.
        /// The function will be indented after this (and it is supposed to be unindented before exiting the function).
        /// </summary>
        /// <param name="parameters">Parameters to the function that is logged</param>
        public static void LogEntrance(params object[] parameters)
        {
            if (!TracingEnabled)
            {
                return;
            }

            // Frame 1 is the direct caller, so this must be called from the method being traced
            // and not through a helper.
            WriteEntrance(Assembly.GetCallingAssembly(), new StackFrame(1), parameters);
        }

        /// <summary>
        /// Logs the entrance to a function, like <see cref="LogEntrance(object[])"/>, when the
        /// configured log level includes <paramref name="level"/>.
        /// </summary>
        public static void LogEntrance(LogLevels level, params object[] parameters)
        {
            if (!ShouldLog(level))
            {
                return;
            }

            WriteEntrance(Assembly.GetCallingAssembly(), new StackFrame(1), parameters);
        }

        /// <summary>
        /// As <see cref="LogEntrance(object[])"/> for the method of <paramref name="callerFrame"/>:
        /// for a tracer that fronts this one, and so is not itself the traced method.
        /// </summary>
        public static void LogEntranceOf(StackFrame callerFrame, params object[] parameters)
        {
            if (TracingEnabled)
            {
                WriteEntrance(callerFrame.GetMethod().DeclaringType.Assembly, callerFrame, parameters);
            }
        }

        private static void WriteEntrance(Assembly caller, StackFrame frame, object[] parameters)
        {
            string assemblyName = GetAssemblyName(caller);
            string methodName = GetCallersName(frame);

            var builder = new StringBuilder();
            builder.AppendFormat("-> {0}: {1}", assemblyName, methodName);
            AddParametersToMessage(builder, parameters);
            InnerLog(builder.ToString());
            // Indent happens after the entry line is written, so only the lines inside the method
            // are nested.
            Indent();
        }

        private static void AddParametersToMessage(StringBuilder message, object[] parameters)
        {
            if (message == null || parameters == null || parameters.Length <= 0)
            {
                return;
            }

            message.Append(" (");
            // The loop counts from 1 so that the comparison below puts a separator between items
            // but not after the last one.
            for (int i = 1; i <= parameters.Length; i++)
            {
                object o = parameters[i - 1];
                if (o == null)
                {
                    message.Append(MessageNull);
                }
                else
                {
                    if (o is ICollection)
                        message.AppendFormat("[Count:{0}]", ((ICollection)o).Count);

                    message.Append(o.ToString());
                }

                if (i < parameters.Length)
                {
                    message.Append(", ");
                }
            }
            message.Append(")");
        }

        /// <summary>
        /// Logs the exit of a function by an exception and returns the exception, so that callers
        /// can write <c>throw Tracer.LogExit(ex);</c>.
        /// </summary>
        public static Exception LogExit(Exception exception)
        {
            if (TracingEnabled)
            {
                WriteExit(Assembly.GetCallingAssembly(), new StackFrame(1), exception);
            }
            return exception;
        }

        /// <summary>
        /// Logs the exit of a function with its return value (or the exception it throws) and
        /// returns that value, so that callers can write <c>return Tracer.LogExit(result);</c>.
        /// </summary>
        public static T LogExit<T>(T returnValue)
        {
            if (TracingEnabled)
            {
                WriteExit(Assembly.GetCallingAssembly(), new StackFrame(1), returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// As <see cref="LogExit{T}(T)"/>, when the configured log level includes
        /// <paramref name="level"/>.
        /// </summary>
        public static T LogExit<T>(LogLevels level, T returnValue)
        {
            if (ShouldLog(level))
            {
                WriteExit(Assembly.GetCallingAssembly(), new StackFrame(1), returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// As <see cref="LogExit(object[])"/>, when the configured log level includes
        /// <paramref name="level"/>.
        /// </summary>
        public static void LogExit(LogLevels level, params object[] returnValues)
        {
            if (ShouldLog(level))
            {
                WriteExit(Assembly.GetCallingAssembly(), new StackFrame(1), returnValues);
            }
        }

        /// <summary>
        /// As <see cref="LogExit{T}(T)"/> for the method of <paramref name="callerFrame"/>.
        /// </summary>
        public static T LogExitOf<T>(StackFrame callerFrame, T returnValue)
        {
            if (TracingEnabled)
            {
                WriteExit(callerFrame.GetMethod().DeclaringType.Assembly, callerFrame, returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// As <see cref="LogExit(object[])"/> for the method of <paramref name="callerFrame"/>.
        /// </summary>
        public static void LogExitOf(StackFrame callerFrame, params object[] returnValues)
        {
            if (TracingEnabled)
            {
                WriteExit(callerFrame.GetMethod().DeclaringType.Assembly, callerFrame, returnValues);
            }
        }

        private static void WriteExit(Assembly caller, StackFrame frame, object returnValue)
        {
            var exception = returnValue as Exception;
            if (exception == null)
            {
                WriteExit(caller, frame, new[] { returnValue });
                return;
            }

            string assemblyName = GetAssemblyName(caller);
            string methodName = GetCallersName(frame);

            var builder = new StringBuilder();

            builder.AppendFormat("<- {0}: {1} ", assemblyName, methodName);

            if (exception != null)
            {
                builder.Append(MessageException);
                // Messages of the whole inner-exception chain are joined with " - ", and only the
                // outermost stack trace follows them.
                for (Exception ex = exception; ex != null; ex = ex.InnerException)
                {
                    builder.Append(ex.Message);
                    builder.Append(" - ");
                }
                builder.Append(MessageCallStack);
                builder.Append(exception.StackTrace);
            }
            // Unindent comes before the write, so the exit line lines up with its matching entry
            // line.
            Unindent();
            InnerLog(builder.ToString());
        }

        /// <summary>
        /// Logs the exit of a function with the given return values.
        /// This also unindents the tracing output after this (it is supposed to be indented when the function was entered).
        /// </summary>
        /// <param name="returnValues">Value(s) returned by the function that was logged.</param>
        public static void LogExit(params object[] returnValues)
        {
            if (!TracingEnabled)
            {
                return;
            }

            WriteExit(Assembly.GetCallingAssembly(), new StackFrame(1), returnValues);
        }

        private static void WriteExit(Assembly caller, StackFrame frame, object[] returnValues)
        {
            string assemblyName = GetAssemblyName(caller);
            string methodName = GetCallersName(frame);

            var builder = new StringBuilder();

            builder.AppendFormat("<- {0}: {1}", assemblyName, methodName);
            // LogExit() with no arguments writes only the arrow and the method name.
            if (returnValues != null && returnValues.Length > 0)
            {
                builder.Append(MessageReturns);
                AddParametersToMessage(builder, returnValues);
            }
            Unindent();
            InnerLog(builder.ToString());
        }

        #endregion

        #region Indentation
        /// <summary>
        /// Indents output in the trace message. This is useful when you need to create visual 
        /// blocks of code in the trace.
        /// </summary>
        public static void Indent()
        {
            IndentationLevel += 1;
        }


        /// <summary>
        /// Removes the indentation of trace messages.
        /// </summary>
        public static void Unindent()
        {
            if (IndentationLevel > 0)
            {
                IndentationLevel -= 1;
            }
        }



        /// <summary>
        /// Clears the global, application wide indentation set up by all calls to <see cref="Indent"/>.
        /// </summary>
        public static void ClearIndentation()
        {
            IndentationLevel = 0;
        }

        #endregion

        #region Log

        /// <summary>
        /// Writes <paramref name="message"/> to the trace file indented at the current 
        /// indentation level.
        /// </summary>
        /// <param name="message">The message to trace</param>
        /// <remarks>Each line will be prefixed with the time, the thread's ID and the indentation. All '\r' and '\n' characters are replaced with '|'s.</remarks>
        public static void Log(string message)
        {
            if (!TracingEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append(GetAssemblyName(Assembly.GetCallingAssembly()));
            sb.Append(": ");
            sb.Append(message);
            InnerLog(sb.ToString());
        }

        /// <summary>
        /// Writes <paramref name="exception"/> to the trace file indented at the current 
        /// indentation level.
        /// </summary>
        /// <param name="exception">The exception message to trace</param>
        /// <remarks>Each line will be prefixed with the time, the thread's ID and the indentation. All '\r' and '\n' characters are replaced with '|'s.</remarks>
        public static void Log(Exception exception)
        {
            if (!TracingEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append(GetAssemblyName(Assembly.GetCallingAssembly()));
            sb.Append(MessageException);
            // Only the message is written and the stack trace is left out; a null exception throws
            // here.
            sb.Append(exception.Message);
            InnerLog(sb.ToString());
        }

        /// <summary>
        /// As <see cref="Log(Exception)"/>, when the configured log level includes
        /// <paramref name="level"/>.
        /// </summary>
        public static void Log(LogLevels level, Exception exception)
        {
            if (ShouldLog(level))
            {
                InnerLog(GetAssemblyName(Assembly.GetCallingAssembly()) + MessageException + exception.Message);
            }
        }

        internal static void InternalLog(string message, string callerName)
        {
            if (!TracingEnabled)
            {
                return;
            }

            message = callerName + ": " + message;
            InnerLog(message);
        }

        public static void Log(string message, params object[] args)
        {
            if (!TracingEnabled)
            {
                return;
            }

            WriteFormatted(Assembly.GetCallingAssembly(), null, message, args);
        }

        /// <summary>
        /// As <see cref="Log(string, object[])"/>, formatting with <paramref name="provider"/>.
        /// </summary>
        public static void Log(IFormatProvider provider, string message, params object[] args)
        {
            if (!TracingEnabled)
            {
                return;
            }

            WriteFormatted(Assembly.GetCallingAssembly(), provider, message, args);
        }

        /// <summary>
        /// Writes a message, formatted with <paramref name="args"/> when there are any, when the
        /// configured log level includes <paramref name="level"/>.
        /// </summary>
        public static void Log(LogLevels level, string message, params object[] args)
        {
            if (!ShouldLog(level))
            {
                return;
            }

            if (args == null || args.Length == 0)
            {
                InnerLog(GetAssemblyName(Assembly.GetCallingAssembly()) + ": " + message);
                return;
            }

            WriteFormatted(Assembly.GetCallingAssembly(), null, message, args);
        }

        private static void WriteFormatted(Assembly caller, IFormatProvider provider, string message, object[] args)
        {
            var sb = new StringBuilder();
            sb.Append(GetAssemblyName(caller));
            try
            {
                sb.Append(": ");
                // An invalid format string or too few arguments is caught and replaced with a
                // marker instead of throwing.
                sb.AppendFormat(provider, message, args);
            }
            catch
            {
                sb.Append(MessageFormatError);
            }
            InnerLog(sb.ToString());
        }

        #endregion

        #region Properties

        private static string CurrentThreadName
        {
            get
            {
                // The key is "processId:managedThreadId", which keeps indentation separate for
                // each thread.
                return String.Format("{0}:{1}", Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId);
            }
        }

        public static Encoding Encoding
        {
            get
            {
                return _Encoding;
            }
            set
            {
                _Encoding = value;
            }
        }
        #endregion

        #endregion

        #region Implementation

        /// <summary>
        /// Each public log method checks this first, so nothing is formatted when tracing is off,
        /// also when the configured log level is Off.
        /// </summary>
        private static bool TracingEnabled
        {
            get
            {
                return (Enabled) && (writer != null || !string.IsNullOrEmpty(TraceFile)) && (config == null || config.LogLevel != (int)LogLevels.Off);
            }
        }

        /// <summary>
        /// Tracing is on and the configured log level (everything, when no level is configured)
        /// includes <paramref name="level"/>.
        /// </summary>
        private static bool ShouldLog(LogLevels level)
        {
            return TracingEnabled && (config == null || config.ShouldLog(level));
        }
        /// <summary>
        /// Writes the message to the trace file, prefixed with the date, time, thread and
        /// indentation. Line breaks in the message are replaced with '|'.
        /// </summary>
        private static void InnerLog(string message)
        {
            string indentStr = "";
            // Three spaces are added per level, so level 2 gives six spaces.
            for (var i = 1; i <= IndentationLevel; i++)
            {
                indentStr += "   ";
            }

            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToShortDateString());
            sb.Append(" ");
            sb.Append(DateTime.Now.ToLongTimeString());
            sb.Append("\t");
            sb.Append(CurrentThreadName);
            sb.Append("\t");
            
            if (!String.IsNullOrEmpty(message))
            {
                // "\r\n" has to be replaced before the single characters, or one line break would
                // turn into two separators.
                message = message.Replace("\r\n", "| ");
                message = message.Replace("\n", "| ");
                message = message.Replace("\r", "| ");
                sb.Append(indentStr + message);
            }
            
            if (writer != null)
            {
                writer.Write(sb.ToString());
                return;
            }
            WriteLineToTraceFile(sb.ToString());
        }

        private static void WriteLineToTraceFile(string s)
        {
            try
            {
                // The lock on the type object serializes writes from all threads in this
                // AppDomain.
                lock (typeof(Tracer))
                {
                    StreamWriter sw = null;
                    try
                    {
                        // The file is opened in append mode and closed again for every line, so
                        // separate writes never share one open handle.
                        sw = new StreamWriter(TraceFile, true, Encoding);
                        sw.WriteLine(s);
                    }
                    catch(Exception)
                    {
                        // Cannot write - ignore.
                    }
                    finally
                    {
                        if (sw != null)
                        {
                            try
                            {
                                sw.Close();
                            }
                            catch(Exception)
                            {
                                // Cannot write - ignore.
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Cannot write - ignore.
            }
        }

        #endregion

        #region Private methods

        private static int IndentationLevel
        {
            get
            {
                // The dictionary is created lazily; it is shared by all threads, so it is used
                // under the same lock as the writes.
                lock (typeof(Tracer))
                {
                    if (indentationLevels == null)
                    {
                        indentationLevels = new Dictionary<string, int>();
                    }

                    if (indentationLevels.ContainsKey(CurrentThreadName))
                    {
                        return indentationLevels[CurrentThreadName];
                    }

                    // A thread that has no entry yet counts as level 0.
                    return 0;
                }
            }
            set
            {
                lock (typeof(Tracer))
                {
                    if (indentationLevels == null)
                    {
                        indentationLevels = new Dictionary<string, int>();
                    }

                    indentationLevels[CurrentThreadName] = value;
                }
            }
        }

        #endregion

        private const string MessageCallStack = " [CALL STACK] ";
        private const string MessageException = " [EXCEPTION] ";
        private const string MessageFormatError = "[INVALID LOG MESSAGE FORMAT]";
        private const string MessageLoggingStart = "[LOGGING STARTED]";

        private const string MessageNull = "[NULL]";
        private const string MessageReturns = " [RETURNS] ";
        private const string PropertyNameEnableTracing = "DalnoVikTracingEnabled";
        private const string PropertyNameTraceFile = "DalnoVikTraceFile";

        private static bool? enabled;
        private static TracerConfig config;
        private static TraceWriterBase writer;
        private static Dictionary<string, int> indentationLevels;

        private static string traceFile;
    }
}
