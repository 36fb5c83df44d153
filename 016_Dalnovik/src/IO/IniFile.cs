namespace Dalnovik.IO
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using Dalnovik.Extensions;

    /// <summary>
    /// How to use the IniFile
    /// <code>
    /// var ini = new IniFile(_UnattendIniPath);
    /// var unattendIniExists = File.Exists(_UnattendIniPath);
    /// if (unattendIniExists)
    /// {
    ///     _FullClientOSType = ini.ReadString("IdentificationWindows", "FullClientOSType", string.Empty);
    /// }
    /// else
    /// {
    ///     ini.Write("AccountSettings", "AdminPassword", p, false, false);
    /// }
    /// </code>
    /// </summary>
    public class IniFile
    {
        private readonly string _fileName;
        /// <summary>
        /// Buffer size used for every read. For the byte buffers that is 32768 bytes, which decodes
        /// to 16384 UTF-16 characters.
        /// </summary>
        private const int MaxEntry = 32768;
        /// <summary>
        /// Win32 ERROR_ACCESS_DENIED. It is the only error code that triggers a retry in Write.
        /// </summary>
        private const int ErrorAccessDenied = 5;

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class.
        /// </summary>
        /// <param name="fileName">The full path of the ini file.</param>
        public IniFile(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Gets all section names from the current ini file.
        /// </summary>
        /// <value>All section names.</value>
        public Collection<string> GetSectionNames
        {
            get
            {
                try
                {
                    var buffer = new Byte[MaxEntry]; // Maximum size of Environment variables /Also sections
                    var bufferLength = NativeMethods.GetPrivateProfileSectionNames(buffer, MaxEntry / 2, _fileName);
                    // The Unicode entry point fills the buffer with UTF-16, so the whole byte
                    // array is decoded, including the unused zero bytes after the list.
                    var onlySectionsBuffer = Encoding.Unicode.GetString(buffer);

                    // Names are separated by '\0' and the list ends with zeros. For example,
                    // "A\0B\0\0\0" gives ["A", "B"]. A file without sections gives a single empty
                    // string.
                    var sections = onlySectionsBuffer.Trim('\0').Split('\0');
                    return new Collection<string>(sections);
                }
                catch
                {
                    // Any failure returns null instead of throwing, so callers must check for
                    // null.
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads an integer from the ini file.
        /// </summary>
        /// <param name="section">The section containing the integer.</param>
        /// <param name="key">The key of the integer.</param>
        /// <param name="defaultValue">The default value which should be returned if the integer is not found in the ini file.</param>
        /// <returns>The integer.</returns>
        public int ReadInteger(string section, string key, int defaultValue)
        {
            Diagnostics.Tracer.LogEntrance(section, key, defaultValue);
            var result = defaultValue;
            try
            {
                // If the section or key is missing, the native call itself returns defaultValue.
                // The catch also returns the default if the call throws.
                result = NativeMethods.GetPrivateProfileInt(section, key, defaultValue, _fileName);
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.LogExit(ex);
                return result;
            }

            Diagnostics.Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Reads a string from the ini file.
        /// </summary>
        /// <param name="section">The section containing the string.</param>
        /// <param name="key">The key of the string.</param>
        /// <param name="defaultValue">The default value which should be returned if the string is not found in the ini file.</param>
        /// <returns>The string.</returns>
        public string ReadString(string section, string key, string defaultValue)
        {
            var sb = new StringBuilder(MaxEntry);
            // If the key is missing, the native call copies defaultValue into the buffer.
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, sb, MaxEntry, _fileName);
            // An empty result, from an empty value or a null default, falls back to defaultValue.
            // So a missing key with a null default returns null.
            if (sb.Length != 0)
            {
                return sb.ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads a long integer from the ini file.
        /// </summary>
        /// <param name="section">The section containing the long integer.</param>
        /// <param name="key">The key of the long integer.</param>
        /// <param name="defaultValue">The default value which should be returned if the long integer is not found in the ini file.</param>
        /// <returns>The long integer.</returns>
        public long ReadLong(string section, string key, long defaultValue)
        {
            // The default is formatted invariantly so it parses back unchanged. A stored value
            // that is not a number makes long.Parse throw FormatException.
            return long.Parse(this.ReadString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a byte array from the ini file.
        /// </summary>
        /// <param name="section">The section containing the byte array.</param>
        /// <param name="key">The key of the byte array.</param>
        /// <returns>The byte array.</returns>
        public byte[] ReadByteArray(string section, string key)
        {
            // This is the only reader that checks the file name before calling the native API.
            if (_fileName == null)
            {
                throw new System.IO.IOException("No fileName specified");
            }

            try
            {
                // A null default makes a missing key yield null. FromBase64String then throws, and
                // both that and invalid Base64 end in a null result.
                return Convert.FromBase64String(this.ReadString(section, key, null));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a boolean from the ini file.
        /// </summary>
        /// <param name="section">The section containing the boolean.</param>
        /// <param name="key">The key of the boolean.</param>
        /// <param name="defaultValue">The default value which should be returned if the boolean is not found in the ini file.</param>
        /// <returns>The boolean.</returns>
        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            // Only 1 is true. For example, a stored 2 or "true" reads as false.
            return this.ReadInteger(section, key, defaultValue ? 1 : 0) == 1;
        }

        /// <summary>
        /// Writes an integer to the ini file.
        /// </summary>
        /// <param name="section">The section into which the integer should be written.</param>
        /// <param name="key">The key of the integer.</param>
        /// <param name="value">The value of the integer.</param>
        public void Write(string section, string key, int value)
        {
            this.Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes a string to the ini file.
        /// </summary>
        /// <param name="section">The section into which the string should be written.</param>
        /// <param name="key">The key of the string.</param>
        /// <param name="value">The value of the string.</param>
        public void Write(string section, string key, string value, bool retry)
        {
            // The retry flag is passed through unchanged; true here means an access-denied error
            // throws at once.
            this.Write(section, key, value, retry, true);
        }

        /// <summary>
        /// Writes a string to the ini file.
        /// </summary>
        /// <param name="section">The section into which the string should be written.</param>
        /// <param name="key">The key of the string.</param>
        /// <param name="value">The value of the string.</param>
        public void Write(string section, string key, string value, bool retry, bool traceValue)
        {
            if (traceValue)
            {
                Diagnostics.Tracer.LogEntrance(section, key, value);
            }
            else
            {
                // Mask keeps the value out of the trace when traceValue is false.
                Diagnostics.Tracer.LogEntrance(section, key, value.Mask());
            }

            // WritePrivateProfileString returns 0 on failure, and the error code must be read
            // right after the call.
            if (NativeMethods.WritePrivateProfileString(section, key, value, _fileName) == 0)
            {
                var lastError = Marshal.GetLastWin32Error();

                if (lastError == ErrorAccessDenied)
                {
                    var exception = new UnauthorizedAccessException();
                    // When retry is false, the write is tried once more after 200 ms with retry
                    // set to true, so there are at most two attempts. A second access-denied error
                    // throws UnauthorizedAccessException.
                    if (!retry)
                    {
                        System.Threading.Thread.Sleep(200);
                        Write(section, key, value, true, traceValue);
                        Diagnostics.Tracer.LogExit();
                    }
                    else
                    {
                        Diagnostics.Tracer.LogExit(exception);
                        throw exception;
                    }
                }
                else
                {
                    // Any other error code is reported as an IOException carrying the Win32 code.
                    var exception = new System.IO.IOException(string.Format(CultureInfo.InvariantCulture, "WritePrivateProfileString failed with code {0}", lastError));
                    Diagnostics.Tracer.LogExit(exception);
                    throw exception;
                }
            }
            Diagnostics.Tracer.LogExit();
        }

        /// <summary>
        /// Writes a string to the ini file.
        /// </summary>
        /// <param name="section">The section into which the string should be written.</param>
        /// <param name="key">The key of the string.</param>
        /// <param name="value">The value of the string.</param>
        public void Write(string section, string key, string value)
        {
            // The plain overload allows the single delayed retry on access denied and traces the
            // value.
            this.Write(section, key, value, false, true);
        }

        /// <summary>
        /// Writes the without log.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void WriteWithoutLog(string section, string key, string value)
        {
            this.Write(section, key, value, false, false);
        }

        /// <summary>
        /// Writes a long integer to the ini file.
        /// </summary>
        /// <param name="section">The section into which the long integer should be written.</param>
        /// <param name="key">The key of the long integer.</param>
        /// <param name="value">The value of the long integer.</param>
        public void Write(string section, string key, long value)
        {
            this.Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes a byte array to the ini file.
        /// </summary>
        /// <param name="section">The section into which the byte array should be written.</param>
        /// <param name="key">The key of the byte array.</param>
        /// <param name="value">The value of the byte array.</param>
        public void Write(string section, string key, byte[] value)
        {
            if (value == null)
            {
                // Writing a null string removes the key instead of storing an empty value.
                this.Write(section, key, (string)null);
                return;
            }

            this.Write(section, key, value, 0, value.Length);
        }

        /// <summary>
        /// Writes a byte array to the ini file.
        /// </summary>
        /// <param name="section">The section into which the byte array should be written.</param>
        /// <param name="key">The key of the byte array.</param>
        /// <param name="value">The value of the byte array.</param>
        /// <param name="offset">The offset in the array.</param>
        /// <param name="length">The length of the array.</param>
        public void Write(string section, string key, byte[] value, int offset, int length)
        {
            if (value == null)
            {
                this.Write(section, key, (string)null);
                return;
            }

            // The bytes are stored as Base64 text. For example, 3 bytes become 4 characters.
            // ReadByteArray decodes them.
            this.Write(section, key, Convert.ToBase64String(value, offset, length));
        }

        /// <summary>
        /// Writes a boolean to the ini file.
        /// </summary>
        /// <param name="section">The section into which the boolean should be written.</param>
        /// <param name="key">The key of the boolean.</param>
        /// <param name="value">The value of the boolean.</param>
        public void Write(string section, string key, bool value)
        {
            // Stored as 1 or 0, which is exactly what ReadBoolean recognises.
            this.Write(section, key, value ? 1 : 0);
        }

        /// <summary>
        /// Deletes a key from the ini file.
        /// </summary>
        /// <param name="section">The section containing the key.</param>
        /// <param name="key">The key to be deleted.</param>
        /// <returns>True if the key could be deleted, otherwise false.</returns>
        public bool DeleteKey(string section, string key)
        {
            // A null value removes the key. Failure is reported by the return value, never by an
            // exception.
            return NativeMethods.WritePrivateProfileString(section, key, null, _fileName) != 0;
        }

        /// <summary>
        /// Deletes a section from the ini file.
        /// </summary>
        /// <param name="section">The section to be deleted.</param>
        /// <returns>True if the section could be deleted, otherwise false.</returns>
        public bool DeleteSection(string section)
        {
            // A null section string removes the whole section with all its keys.
            return NativeMethods.WritePrivateProfileSection(section, null, _fileName) != 0;
        }

        /// <summary>
        /// Replaces the whole content of the section. The values are key=value entries separated by
        /// '\0' and ended by a double '\0'.
        /// </summary>
        public bool WriteSection(string section, string values)
        {
            return NativeMethods.WritePrivateProfileSection(section, values, _fileName) != 0;
        }

        /// <summary>
        /// Checks whether a specified section exists or not.
        /// </summary>
        /// <param name="sectionName">Name of the section to check.</param>
        public bool SectionExists(string sectionName)
        {
            int maxBuffer = 0;
            // Starting at -2 makes 0 - (-2) == 2, so the loop body runs at least once.
            var bytesReturned = -2;
            // A result equal to the size minus 2 means the data was cut off. For example, 16382
            // from a 16384-character buffer triggers a retry with 32768 characters.
            while ((maxBuffer / 2 - bytesReturned) == 2) //Buffer too small
            {
                maxBuffer += MaxEntry;
                var buffer = new byte[maxBuffer];
                bytesReturned = NativeMethods.GetPrivateProfileSection(sectionName, buffer, maxBuffer / 2, _fileName);
            }
            // A section that exists but has no entries also returns 0, so it is reported as
            // missing.
            return bytesReturned > 0;
        }

        /// <summary>
        /// Gets the section content.
        /// </summary>
        /// <param name="sectionName">Name of the section.</param>
        public Dictionary<string, string> GetSection(string sectionName)
        {
            var seperators = new string[1] { "=" };
            var parsedBuffer = new Dictionary<string, string>();

            int maxBuffer = 0;
            byte[] buffer = new byte[0];
            var count = -2;
            // Same grow-until-it-fits rule as in SectionExists. The buffer grows by 32768 each
            // time it comes back full.
            while ((maxBuffer / 2 - count) == 2) //Buffer too small
            {
                maxBuffer += MaxEntry;
                buffer = new byte[maxBuffer];
                count = NativeMethods.GetPrivateProfileSection(sectionName, buffer, maxBuffer / 2, _fileName);
            }
            if (count > 0)
            {
                //Need to discard all \0 characters to do not get empty array elements.
                var onlySectionBuffer = Encoding.Unicode.GetString(buffer);
                var separatorBuffer = onlySectionBuffer.Trim('\0').Split('\0');
                foreach (var bufferEntry in separatorBuffer)
                {
                    // Only the first two parts are used. For example, "k=v" maps k to v, and an
                    // entry without '=' maps to null.
                    var splittedBufferEntry = bufferEntry.Split(seperators, 2, StringSplitOptions.None);
                    if (splittedBufferEntry.Length > 1)
                    {
                        // Dictionary.Add throws ArgumentException if the same key occurs twice in
                        // the section.
                        parsedBuffer.Add(splittedBufferEntry[0], splittedBufferEntry[1]);
                    }
                    else
                    {
                        parsedBuffer.Add(splittedBufferEntry[0], null);
                    }
                }
            }
            return parsedBuffer;
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int GetPrivateProfileInt(string lpApplicationName, string lpKeyName, int nDefault, string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpString, string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int GetPrivateProfileString(string lpApplicationName, string lpKeyName, string lpDefault,
                                                               StringBuilder lpReturnedString, int nSize, string lpFileName);

            /// <summary>
            /// A byte buffer is used because the returned name list contains embedded '\0'
            /// separators.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] //muss LPByte sein, da string mit \0 im String nicht funktioniert
            internal static extern int GetPrivateProfileSection(string lpApplicationName, byte[] lpszReturnBuffer, int nSize, string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int WritePrivateProfileSection(string lpAppName, string lpString, string lpFileName);
        }
    }
}
