using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace DalnoVik.Net.ActiveDirectory
{
	#region enums
	/// <summary>
	/// Specifies the format of the name being translated. Used internally for
	/// translating names. 
	/// </summary>
	/// <remarks>
	/// For more information, refer to MSDN documentation 
	/// "<see cref="!:http://msdn.microsoft.com/en-us/library/aa380518(VS.85).aspx">
	/// the <c>EXTENDED_NAME_FORMAT</c> enumeration"</see>.
	/// </remarks>
	public enum NameFormat
	{
		/// <summary>
		/// Values follow the EXTENDED_NAME_FORMAT numbering passed straight to TranslateName, so
		/// none may be changed or reordered by value.
		/// </summary>
		NameUnknown = 0,
		NameFullyQualifiedDN = 1,
		NameRelativeDistinguished = 3,
		NameUserPrincipal = 8,
		NameSamCompatible = 2,
		NameCanonical = 7,
		NameFullyQualifiedDNUnescaped = 13,
		NameDisplay = 3,
		NameUniqueID = 5,
		NameService = 11,
		NameUnknown2 = 9,
		NameDnsDomain = 12,
	}
	#endregion enums


	/// <summary>
	/// Provides methods and properties for converting between 'name formats'. Complete
	/// explanations of the name formats are listed in the enumeration
	/// <see cref="NameFormat"/>.
	/// </summary>
	/// <seealso cref="NameFormat"/>
	/// <seealso cref="Translate"/>
	public class NameTranslate
	{
		#region Win32 API
		[DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern
			int TranslateName(
			string lpAccountName,
			NameFormat AccountNameFormat,
			NameFormat DesiredNameFormat,
			StringBuilder lpTranslatedName,
			ref int nSize);
		#endregion

		#region constructor
		private NameTranslate() { }
		#endregion

		#region Translate
		/// <summary>
		/// Converts a string between <see cref="NameFormat"/>.
		/// </summary>
		/// <param name="nameToTranslate">The string to translate from 'current format'
		/// to 'desired format'.</param>
		/// <param name="currentFormat">The 'current format' of the string being
		/// translated.</param>
		/// <param name="desiredFormat">The 'desired format': the conversion result's
		/// format.</param>
		/// <returns>The translated string.</returns>
		/// <seealso cref="NameFormat"/>
		public static string Translate(
			string nameToTranslate,
			NameFormat currentFormat,
			NameFormat desiredFormat)
		{
			// Starting capacity in characters; on a too-small buffer the native call writes the
			// needed size into len.
			int len = 1024;

			StringBuilder translatedName = new StringBuilder(len);
			if (currentFormat == NameFormat.NameFullyQualifiedDN)
			{
				//Fix for espace DN
				nameToTranslate = nameToTranslate.Replace("\\/", "/");
			}

			int ret = TranslateName(
				nameToTranslate,
				currentFormat,
				desiredFormat,
				translatedName,
				ref len);

			// Handle error conditions
			if (ret != 1)
			{
				int lastError = Marshal.GetLastWin32Error();
				switch (lastError)
				{
						// The value of 122 means ERROR_INSUFFICIENT_BUFFER, and as the MSDN
						// documentation states, the 'len' variable now contains the required
						// buffer size.
					case 122:
						// Grows the buffer to the size reported by the first call before the
						// single retry.
						translatedName.Capacity = len;
						ret = TranslateName(
							nameToTranslate,
							currentFormat,
							desiredFormat,
							translatedName,
							ref len);

						// If translatition still not successful, throw an exception.
						if (ret != 1)
						{
							lastError = Marshal.GetLastWin32Error();
							throw new Win32Exception(lastError);
						}

						break;

						// Alert user if another error condition occurs.
					default:
						// Any error other than a too-small buffer is raised as-is, with no retry.
						throw new Win32Exception(lastError);
				}
			}

			return translatedName.ToString();
		}
		#endregion
	}
}
