using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Dalnovik.Diagnostics;

namespace Dalnovik.Io
{
    /// <summary>
    /// Helpers for temporary text files and for guessing a file's encoding.
    /// </summary>
    public class FileEncoding
    {
        /// <summary>
        /// From MSDN  
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/intl/unicode_8uur.asp  
        /// </summary>
        [Flags]
        public enum TextEncodingTypes : uint
        {
            /// <summary>A good indicator of a UNICODE text file.  Best bit to look for, very good indicator of Unicode</summary>
            UnicodeAscii16 = 0x00000001,
            /// <summary>A good indicator of a swapped UNICODE text file</summary>
            UnicodeReverseAscii16 = 0x00000010,

            /// <summary>Defaults to Unicode</summary>
            UnicodeStatistics = 0x00000002,
            /// <summary>Defaults to UnicodeSwapped</summary>
            UnicodeReverseStatistics = 0x00000020,

            /// <summary>A good indicator of a UNICODE text file, retains some compatibility with old code, catches codepage unicode files</summary>
            UnicodeControls = 0x00000004,
            /// <summary>A good indicator of a UNICODE swapped text file, retains some compatibility with old code, catches codepage unicode files</summary>
            UnicodeReverseControls = 0x00000040,

            /// <summary>Requires a Signature of 0xFFFE at the beginning of the file, this flags looks for a zwnbsp character</summary>
            UnicodeSignature = 0x00000008,
            /// <summary>Requires Swapped Signature, this flags looks for a reverse zwnbsp character</summary>
            UnicodeReverseSignature = 0x00000080,

            /// <summary>Is there any chance that codepage text is really unicode, this flag is very pessimistic :)</summary>
            UnicodeIllegalChars = 0x00000100,

            /// <summary>Bit REALLY worth looking for...a pretty good indicator of unicode, odd byte length means NOT unicode, this is as close as a 100% check as we can get</summary>
            UnicodeOddLength = 0x00000200,

            /// <summary>InfoTech Specific Unicode format in which only DBCS contains double byte characters, also not known to be used internal to app/os.</summary>
            UnicodeDbcsLeadbyte = 0x00000400,

            /// <summary>Found lots of NULLs in what appeared to be an ASCII file, and files with many zeros are ALMOST ALWAYS unicode files I've run into but do not know under what circumstance or app that would get output in that format</summary>
            UnicodeNullBytes = 0x00001000,

            /// <summary>Mask for testing Unicode</summary>
            UnicodeMask = UnicodeAscii16 | UnicodeStatistics | UnicodeControls | UnicodeSignature,
            /// <summary>Mask for testing that the text is not Unicode</summary>
            NotUnicodeMask = 0x00000F00
        }

        /// <summary>
        /// IsTextUnicode returns nonzero when the buffer looks like UTF-16 little-endian. lpi goes
        /// in as the tests to apply and comes back as the tests that passed.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.None, ExactSpelling = true, EntryPoint = "IsTextUnicode")]
        private static extern int IsTextUnicode([MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, int cb, ref int lpi);

        /// <summary>
        /// Create a temporary file with the specified content.
        /// </summary>
        /// <param name="content">The file content to be saved.</param>
        /// <param name="encoding"></param>
        /// <returns>The full path to the temporary file. </returns>
        public static string CreateTemporaryFile(string content, Encoding encoding, string extension)
        {
            Tracer.LogEntrance(content);
            string tempName = Path.GetTempFileName();
            string result = tempName.Replace(".tmp", "." + extension);
            File.Delete(tempName);
            File.WriteAllText(result, content, encoding);
            Tracer.LogExit(result);
            
            return result;
        }
        /// <summary>
        /// From MSDN for filetype detection  
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/intl/unicode_8uur.asp  
        ///   
        /// Read the first 4 bytes and the text of the file specified by the pathToFile parameter  
        /// send to the IsTextUnicode API function to see if it can be determined if the files   
        /// is a Unicode or not.  If the IsTextUnicode function cannot determine  
        /// the files encoding a Preamble is checked.  Preamble details can be found here.  
        /// http://www.unicode.org/unicode/faq/utf_bom.html  
        ///   
        /// If all else fails assume the file is in the Windows default codepage.  
        /// </summary>
        /// <param name="pathToFile">Fully pathed name to the file to check</param>
        public static System.Text.Encoding GetTextFileEncoding(string pathToFile)
        {
            Tracer.LogEntrance();
            System.Text.Encoding result;
            FileStream File = null;
            byte[] fileContents;
            byte[] bom = new byte[4];
            int sampleSize;
            int lpi;
            int iret;

            if (Tracer.Enabled)
                Tracer.Log("Opening file '{0}' to get encoding data.", pathToFile);
            try
            {
                // Open the file specified by the pathToFile parameter.  
                File = System.IO.File.Open(pathToFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                // Create a byte array of the Length of the file.  
                fileContents = new byte[File.Length];
                // This check is done in the case the File is less than 
                // 256 characters.  This will prevent trying to read passed the end of the file.  
                if (File.Length > 0x100)
                    sampleSize = 0xFF;  // 255
                else
                    sampleSize = Math.Max((int)File.Length - 1, 0);

                // The BOM is read only from files longer than 4 bytes. For shorter files, bom
                // stays all zero and matches none of the signatures below.
                if (File.Length > 4)
                {
                    // Read the first 4 bytes of the file.  
                    if (Tracer.Enabled)
                        Tracer.Log("Read the file BOM");
                    File.Read(bom, 0, 4);
                }
                else
                {
                    if (Tracer.Enabled)
                        Tracer.Log("The file is to small to contain a BOM");
                }

                // Read the contents of the file.  
                if (Tracer.Enabled)
                    Tracer.Log("Read the content of the file");
                // Reading continues from the current position, so when the BOM was read first the
                // sample starts at byte 4.
                sampleSize = File.Read(fileContents, 0, sampleSize);
                if (Tracer.Enabled)
                    Tracer.Log("File information read.");
            }
            finally
            {
                if (File != null)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("Closing file stream.");
                    File.Close();
                }
            }

            if (Tracer.Enabled)
                Tracer.Log("Check to see if this is a Unicode file");
            // Check if it is a Unicode file.  
            lpi = (int)FileEncoding.TextEncodingTypes.UnicodeMask;
            // Only the bytes actually read are passed, so the unread zero bytes are not tested.
            iret = IsTextUnicode(fileContents, sampleSize, ref lpi);
            if (iret == 1)
            {
                if (Tracer.Enabled)
                    Tracer.Log("This is a unicode file, the evidence is '{0}'", ((FileEncoding.TextEncodingTypes)(uint)lpi).ToString());
                // Assume it is a Unicode file.  
                result = System.Text.Encoding.Unicode;
            }
            else
            {
                if (Tracer.Enabled)
                    Tracer.Log("Searching for BOM evidence");
                // if the IsTextUnicode above could not   
                // determine a unicode file the check for any  
                // preamble in the file.  
                if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                    result = System.Text.Encoding.UTF8;
                else if ((bom[0] == 0xFF && bom[1] == 0xFE) || (bom[0] == 0x00 && bom[1] == 0x00 && bom[2] == 0xFE && bom[3] == 0xFF))
                    result = System.Text.Encoding.Unicode;
                else if (bom[0] == 0xFE && bom[1] == 0xFF)
                    result = System.Text.Encoding.BigEndianUnicode;
                else
                    result = System.Text.Encoding.Default;
            }

            Dalnovik.Diagnostics.Tracer.LogExit();

            return result;
        }
    }
}
