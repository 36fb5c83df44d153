using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.IO
{
    /// <summary>
    /// Class to manage access to Windows ini files.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Buffer size used by every native read; the native calls report truncated results rather
        /// than failing when this is too small.
        /// </summary>
        private const Int32 MaxEntry = 32768;

        private readonly String _fileName;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fileName">
        /// Path to ini file to use.
        /// </param>
        public IniFile(String fileName)
        {
            _fileName = fileName;
        }


        /// <summary>
        /// Gets the section names for the given file.
        /// </summary>
        /// <value>
        /// Collection of section names for the given ini file
        /// or null if an error occurs.
        /// </value>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Dalnovik.IO.IniFile+NativeMethods.GetPrivateProfileSectionNames(System.Byte[],System.Int32,System.String)")]
        public Collection<String> GetSectionNames
        {
            // Any failure reads as null, so callers must check for null rather than catch.
            get
            {
                try
                {
                    var buffer = new byte[MaxEntry * sizeof(char)];
                    // The return count is ignored; the zero-filled buffer is decoded as a whole
                    // and the trailing nulls are removed below.
                    NativeMethods.GetPrivateProfileSectionNames(buffer, MaxEntry, _fileName);

                    // The W entry point writes UTF-16, so the bytes are decoded as Unicode.
                    var tmp = Encoding.Unicode.GetString(buffer);

                    // Names come back separated by single nulls and ended by a double null.
                    // Trimming before the split stops trailing empty entries. A file with no
                    // sections gives a collection with one empty string, not an empty collection.
                    return new Collection<String>(tmp.Trim('\0').Split('\0'));
                }
                catch
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Retrieves an integer from the specified section and key. If a value does
        /// not exist the defaultValue is returned.
        /// </summary>
        /// <param name="section">
        /// Section to read from.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="defaultValue">
        /// Value to return if no value is set.
        /// </param>
        /// <returns>
        /// The value stored in the ini file or the default value if no value is set.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public int ReadInteger(String section, String key, int defaultValue)
        {
            // Values are traced at verbose level; this method has no option to hide them.
            Tracer.LogEntrance(LogLevels.Verbose, section, key, defaultValue);

            var retVal = defaultValue;

            try
            {
                // The native call returns defaultValue when the key or file is missing. Only a
                // managed failure, such as a marshalling error, reaches the catch.
                retVal = NativeMethods.GetPrivateProfileInt(section, key, defaultValue, _fileName);
            }
            catch (Exception exception)
            {
                Tracer.LogExit(exception);
                // The default is returned on failure, so a broken call cannot be told apart from a
                // missing key.
                return retVal;
            }

            Tracer.LogExit(LogLevels.Verbose, retVal);
            return retVal;
        }


        /// <summary>
        /// Retrieves a string from the specified section and key. If a value does
        /// not exist the defaultValue is returned.
        /// </summary>
        /// <param name="section">
        /// Section to read from.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="defaultValue">
        /// Value to return if no value is set.
        /// </param>
        /// <returns>
        /// The value stored in the ini file or the default value if no value is set.
        /// </returns>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Dalnovik.IO.IniFile+NativeMethods.GetPrivateProfileString(System.String,System.String,System.String,System.Text.StringBuilder,System.Int32,System.String)")]
        public string ReadString(string section, string key, string defaultValue)
        {
            // Capacity and nSize are both MaxEntry characters, so longer values come back
            // truncated.
            var stringBuilder = new StringBuilder(MaxEntry);
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, stringBuilder, MaxEntry, _fileName);

            // An empty value is treated like a missing one. A key written as "x=" therefore yields
            // defaultValue.
            return stringBuilder.Length == 0 ? defaultValue : stringBuilder.ToString();
        }


        /// <summary>
        /// Retrieves a long from the specified section and key. If a value does
        /// not exist the defaultValue is returned.
        /// </summary>
        /// <param name="section">
        /// Section to read from.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="defaultValue">
        /// Value to return if no value is set.
        /// </param>
        /// <returns>
        /// The value stored in the ini file or the default value if no value is set.
        /// </returns>
        public long ReadLong(string section, string key, long defaultValue)
        {
            // The default goes through its string form so a missing key parses back to it. Text
            // that is not an integer throws FormatException, and out-of-range text throws
            // OverflowException; neither is caught.
            return Int64.Parse(ReadString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Retrieves a byte array from the specified section and key.
        /// </summary>
        /// <param name="section">
        /// Section to read from.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <returns>
        /// The value stored in the ini file or null if no value is set, an exception is thrown
        /// if the file name is set to null.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Byte[] ReadByteArray(String section, String key)
        {
            // This check runs before the catch-all below, so a missing file name surfaces as an
            // exception rather than as null.
            if (null == _fileName)
            {
                throw new IOException("No fileName specified");
            }

            try
            {
                // A missing key gives null here, and FromBase64String throws on null. Missing and
                // malformed values both end in the catch and return null.
                return Convert.FromBase64String(ReadString(section, key, null));
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Retrieves a boolean from the specified section and key. If a value does
        /// not exist the defaultValue is returned.
        /// </summary>
        /// <param name="section">
        /// Section to read from.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="defaultValue">
        /// Value to return if no value is set.
        /// </param>
        /// <returns>
        /// The value stored in the ini file or the default value if no value is set.
        /// </returns>
        public Boolean ReadBoolean(String section, String key, Boolean defaultValue)
        {
            // Only exactly 1 reads as true. A stored 2 or -1 reads as false, while a missing key
            // gives the default through 1 or 0.
            return 1 == ReadInteger(section, key, defaultValue ? 1 : 0);
        }


        /// <summary>
        /// Writes an integer to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void Write(string section, string key, int value)
        {
            Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// Writes a string to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        /// <param name="retry">
        /// Retry operation if it fails.
        /// </param>
        public void Write(string section, string key, string value, bool retry)
        {
            Write(section, key, value, retry, true);
        }


        /// <summary>
        /// Writes a string to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        /// <param name="retry">
        /// Retry operation if it fails.
        /// </param>
        /// <param name="traceValue">
        /// True if value should be logged, otherwise false.
        /// </param>
        public void Write(string section, string key, string value, bool retry, bool traceValue)
        {
            if (traceValue)
            {
                // Values are logged at info level; sensitive values should go through
                // WriteWithoutLog.
                Tracer.LogEntrance(LogLevels.Info, section, key, value);
            }
            else
            {
                // The value is masked, but section and key are still logged.
                Tracer.LogEntrance(LogLevels.Info, section, key, "***");
            }

            // A zero return means failure. Because the import sets SetLastError, GetLastWin32Error
            // on the next line reports this call's error.
            if (NativeMethods.WritePrivateProfileString(section, key, value, _fileName) == 0)
            {
                int errorCode = Marshal.GetLastWin32Error();
                // Error 5 is access denied, which can be transient while another process holds the
                // file.
                if (errorCode == 5)
                {
                    var exception = new UnauthorizedAccessException();

                    // Here retry == false means this is the first attempt. The call waits 200 ms
                    // and repeats once with retry = true, so a second denial throws. Callers
                    // passing true get no retry at all.
                    if (retry == false)
                    {
                        Thread.Sleep(200);
                        Write(section, key, value, true, traceValue);
                        // The recursive call logs its own exit too, so a retried write produces
                        // two exit entries.
                        Tracer.LogExit(LogLevels.Verbose);
                    }
                    else
                    {
                        Tracer.LogExit(LogLevels.Verbose, exception);

                        throw exception;
                    }
                }
                else
                {
                    // Every error other than access denied fails at once, with the native error
                    // code in the message.
                    var exception =
                        new IOException(string.Format(CultureInfo.InvariantCulture,
                                                       "WritePrivateProfileString failed with code {0}", errorCode));

                    Tracer.LogExit(LogLevels.Verbose, exception);

                    throw exception;
                }
            }
            Tracer.LogExit(LogLevels.Verbose);
        }


        /// <summary>
        /// Writes a string to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void Write(string section, string key, string value)
        {
            // Defaults to one delayed retry on access denied.
            Write(section, key, value, false);
        }


        /// <summary>
        /// Writes a string to the specified section without tracing it.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void WriteWithoutLog(string section, string key, string value)
        {
            // Same retry behaviour as Write, with the value masked in the trace.
            Write(section, key, value, false, false);
        }


        /// <summary>
        /// Writes a long to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void Write(string section, string key, long value)
        {
            Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// Writes a byte array to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void Write(string section, string key, byte[] value)
        {
            if (null == value)
            {
                // A null string makes WritePrivateProfileString delete the key rather than write
                // an empty value.
                Write(section, key, (string)null);
            }
            else
            {
                // Writes the whole array.
                Write(section, key, value, 0, value.Length);
            }
        }


        /// <summary>
        /// Writes a byte array to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        /// <param name="offset">
        /// Offset in the short array.
        /// </param>
        /// <param name="length">
        /// Length of the array to write.
        /// </param>
        public void Write(string section, string key, byte[] value, int offset, int length)
        {
            if (null == value)
            {
                Write(section, key, (string)null);
            }
            else
            {
                // Convert.ToBase64String throws if offset and length do not lie within the array.
                // An empty range writes an empty value, which ReadByteArray then reads back as an
                // empty array.
                Write(section, key, Convert.ToBase64String(value, offset, length));
            }
        }


        /// <summary>
        /// Writes a boolean to the specified section.
        /// </summary>
        /// <param name="section">
        /// Section to write to.
        /// </param>
        /// <param name="key">
        /// Key to value.
        /// </param>
        /// <param name="value">
        /// Value to store.
        /// </param>
        public void Write(string section, string key, bool value)
        {
            // Stored as 1 or 0, which matches the exact-1 test in ReadBoolean.
            Write(section, key, value ? 1 : 0);
        }

        /// <summary>
        /// Deletes a key from a section.
        /// </summary>
        /// <returns>
        /// True if delete succeeded, otherwise false.
        /// </returns>
        public bool DeleteKey(string section, string key)
        {
            // A null string deletes the key. The result reports only whether the native call
            // succeeded; it does not say whether the key existed.
            return (NativeMethods.WritePrivateProfileString(section, key, null, _fileName) == 0) ? false : true;
        }


        /// <summary>
        /// Deletes the section.
        /// </summary>
        /// <returns>
        /// True if delete succeeded, otherwise false.
        /// </returns>
        public bool DeleteSection(string section)
        {
            // Null contents make the native call remove the whole section.
            return (NativeMethods.WritePrivateProfileSection(section, null, _fileName) == 0) ? false : true;
        }


        /// <summary>
        /// Writes a section to a ini file.
        /// </summary>
        /// <returns>
        /// True if write succeeds, otherwise false.
        /// </returns>
        public bool WriteSection(string section, string values)
        {
            // values must hold null-separated key=value lines and replaces the section's existing
            // contents.
            return (NativeMethods.WritePrivateProfileSection(section, values, _fileName) == 0) ? false : true;
        }


        /// <summary>
        /// Checks if a section exists in the current file.
        /// </summary>
        public bool SectionExists(string sectionName)
        {
            // Starting at size 0 and n at -2 makes the first test true, so the loop always runs at
            // least once.
            int size = 0;
            int n = -2;
            // The native call returns nSize - 2 when the section does not fit. For example, size
            // 32768 with a return of 32766 grows the buffer to 65536, and it keeps growing until
            // the data fits.
            while (size-n == 2)
            {
                size += MaxEntry;
                var returnBuffer = new byte[size * sizeof(char)];
                n = NativeMethods.GetPrivateProfileSection(sectionName, returnBuffer, size, _fileName);
            }
            // A section that exists but has no entries returns 0 and so counts as missing here.
            return n > 0;
        }


        /// <summary>
        /// Gets a section and all its keys and values.
        /// </summary>
        public Dictionary<string, string> GetSection(string sectionName)
        {
            // Keys keep the file's spelling, and the dictionary uses the default case-sensitive
            // comparer.
            var retVal = new Dictionary<string, string>();
            int size = 0;
            var returnBuffer = new byte[0];
            int n = -2;
            // This uses the same grow-until-it-fits loop as SectionExists, so the buffer never
            // returns truncated.
            while (size-n == 2)
            {
                size += MaxEntry;
                returnBuffer = new byte[size * sizeof(char)];
                n = NativeMethods.GetPrivateProfileSection(sectionName, returnBuffer, size, _fileName);
            }

            if (n > 0)
            {
                var tmp = Encoding.Unicode.GetString(returnBuffer);
                // Entries are separated by single nulls; trimming removes the terminators and
                // unused buffer space.
                var lines = tmp.Trim('\0').Split('\0');
                foreach (string line in lines)
                {
                    // The split limit of 2 keeps any further '=' in the value. For example,
                    // "a=b=c" maps a to "b=c".
                    var pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length > 1)
                    {
                        // Add throws ArgumentException if the same key appears twice in the
                        // section.
                        retVal.Add(pair[0], pair[1]);
                    }
                    else
                    {
                        // A line without '=' becomes a key with a null value.
                        retVal.Add(pair[0], null);
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Class containing native methods declerations.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Retrieves an integer associated with a key in the specified section of an initialization file.
            /// </summary>
            /// <param name="lpApplicationName">
            /// Points to a null-terminated string that specifies the section name in the
            /// initialization file. The section name is not case-sensitive. Names of any
            /// sections that are not already included in the file are added when a string
            /// in any of those sections is changed or added.
            /// </param>
            /// <param name="lpKeyName">
            /// Points to a null-terminated string that specifies the key name whose value
            /// is to be retrieved. The key name is not case-sensitive. The usual convention
            /// is to use names that are easily correlated with the event or entry being logged.
            /// You can use any key name that is convenient for your application, however. If this
            /// parameter is NULL, the entire section, including all entries within the section,
            /// is deleted.
            /// </param>
            /// <param name="nDefault">For a description see the MSDN help for the Windows API.</param>
            /// <param name="lpFileName">
            /// Points to a null-terminated string that names the initialization file.
            /// The file name should have the .ini extension. If the file was created using
            /// Unicode characters, the file is interpreted as a Unicode file.
            /// If lpFileName does not contain a full path to the file, the system
            /// searches for the file in the Windows directory.
            /// </param>
            /// <returns>For a description see the MSDN help for the Windows API.</returns>
            [DllImport("KERNEL32.DLL",
                       EntryPoint = "GetPrivateProfileIntW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 GetPrivateProfileInt(
                                          String lpApplicationName,
                                          String lpKeyName,
                                          Int32 nDefault,
                                          String lpFileName);


            /// <summary>
            /// Copies a string into the specified section of an initialization file. 
            /// </summary>
            /// <param name="lpApplicationName">
            /// Points to a null-terminated string that specifies the section to which the
            /// string is to be copied. If the section does not exist, it is created.
            /// The name of the section is case-independent; the string can be any combination
            /// of uppercase and lowercase letters.
            /// </param>
            /// <param name="lpKeyName">
            /// Points to the null-terminated string containing the key to be associated with
            /// a string. If the key does not exist in the specified section, it is created.
            /// If this parameter is NULL, the entire section, including all entries within
            /// the section, is deleted.
            /// </param>
            /// <param name="lpString">
            /// Points to a null-terminated string to be written to the file. If this parameter
            /// is NULL, the key pointed to by the lpKeyName parameter is deleted.
            /// </param>
            /// <param name="lpFileName">
            /// Points to a null-terminated string that names the initialization file.
            /// If this parameter does not contain a full path to the file, the system
            /// searches for the file in the Windows directory.
            /// </param>
            /// <returns>For a description see the MSDN help for the Windows API.</returns>
            [DllImport("KERNEL32.DLL",
                       EntryPoint = "WritePrivateProfileStringW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 WritePrivateProfileString(
                                          String lpApplicationName,
                                          String lpKeyName,
                                          String lpString,
                                          String lpFileName);


            /// <summary>
            /// Retrieves a string from the specified section in an initialization file.
            /// </summary>
            /// <param name="lpApplicationName">
            /// Points to a null-terminated string that specifies the section containing
            /// the key name. If this parameter is NULL, the GetPrivateProfileString function
            /// copies all section names in the file to the supplied buffer.
            /// </param>
            /// <param name="lpKeyName">
            /// Points to the null-terminated string containing the key name whose
            /// associated string is to be retrieved. If this parameter is NULL,
            /// all key names in the section specified by the lpAppName parameter are copied
            /// to the buffer specified by the lpReturnedString parameter.
            /// </param>
            /// <param name="lpDefault">
            /// Points to a null-terminated default string. If the lpKeyName key cannot be found
            /// in the initialization file, GetPrivateProfileString copies the default string
            /// to the lpReturnedString buffer. This parameter cannot be NULL.
            /// Avoid specifying a default string with trailing blank characters. The function
            /// inserts a null character in the lpReturnedString buffer to strip any trailing blanks.
            /// </param>
            /// <param name="lpReturnedString">
            /// Points to the buffer that receives the retrieved string.
            /// </param>
            /// <param name="nSize">
            /// Specifies the size, in characters, of the buffer pointed to by the lpReturnedString
            /// parameter.
            /// </param>
            /// <param name="lpFileName">
            /// Points to a null-terminated string that names the initialization file. The file name
            /// should have the .ini extension. If this parameter does not contain a full path to the
            /// file, the system searches for the file in the Windows directory. If the file cannot be
            /// found, the function returns the default value specified by the lpDefault parameter.
            /// </param>
            /// <returns>For a description see the MSDN help for the Windows API.</returns>
            [DllImport("KERNEL32.DLL",
                       EntryPoint = "GetPrivateProfileStringW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 GetPrivateProfileString(
                                          String lpApplicationName,
                                          String lpKeyName,
                                          String lpDefault,
                                          StringBuilder lpReturnedString,
                                          Int32 nSize,
                                          String lpFileName);

            [DllImport("KERNEL32.DLL",
                       EntryPoint = "GetPrivateProfileSectionNamesW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 GetPrivateProfileSectionNames(
                Byte[] lpszReturnBuffer,
                Int32 nSize,
                string lpFileName);

            [DllImport("KERNEL32.DLL",
                       EntryPoint = "GetPrivateProfileSectionW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 GetPrivateProfileSection(
                                          String lpApplicationName,
                                          Byte[] lpszReturnBuffer,
                                          Int32 nSize,
                                          String lpFileName);

            [DllImport("KERNEL32.DLL",
                       EntryPoint = "WritePrivateProfileSectionW",
                       SetLastError = true,
                       CharSet = CharSet.Unicode)]
            internal static extern Int32 WritePrivateProfileSection(
                                          String lpAppName,
                                          String lpString,
                                          String lpFileName);
        }
    }
}
