using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;
using System.IO;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
	/// <summary>
	/// Provides methods for reading information about the specified Windows Installer script file.
	/// </summary>
	public class WindowsInstallerScript
	{
		#region Fields
		/// <summary>
		/// The path to the Windows Installer script file.
		/// </summary>
		readonly string aasFile;

		/// <summary>
		/// A value indicating whether strings stored in the class have been loaded.
		/// </summary>
		readonly bool valuesAreLoaded;

		/// <summary>
		/// Contains the cached value for the package name property.
		/// </summary>
		string packageName;

		/// <summary>
		/// Contains the cached value for the product GUID property.
		/// </summary>
		Guid productGuid;

		/// <summary>
		/// Contains the cached value for the product language property.
		/// </summary>
		int productLanguage;

		/// <summary>
		/// Contains the cached value for the product name property.
		/// </summary>
		string productName;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerScript"/> class.
		/// </summary>
		/// <param name="pathToScriptFile">The path to the script file (must be a absolute path).</param>
		public WindowsInstallerScript(string pathToScriptFile)
		{
			valuesAreLoaded = false;

			// Existence is checked only here. The file is read later, on first property access, so
			// a file removed after construction surfaces as a Win32Exception from
			// LoadValuesFromAasFile.
			if (!System.IO.File.Exists(pathToScriptFile))
				throw new ArgumentException(
					String.Format(CultureInfo.InvariantCulture, "The Windows Installer Script file '{0}' does not exist.", pathToScriptFile),
					pathToScriptFile);

			aasFile = pathToScriptFile;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the name of the product in the Windows Installer Script file.
		/// </summary>
		public string ProductName
		{
			get
			{
				if (!valuesAreLoaded)
					LoadValuesFromAasFile();

				return productName;
			}
		}

		/// <summary>
		/// Gets the language of the product in the Windows Installer Script file.
		/// </summary>
		public int ProductLocale
		{
			get
			{
				if (!valuesAreLoaded)
					LoadValuesFromAasFile();

				return productLanguage;
			}
		}

		/// <summary>
		/// Gets the package name in the Windows Installer Script file.
		/// </summary>
		public string PackageName
		{
			get
			{
				if (!valuesAreLoaded)
					LoadValuesFromAasFile();

				return packageName;
			}
		}

		/// <summary>
		/// Gets the product GUID in the Windows Installer Script file.
		/// </summary>
		public Guid ProductGuid
		{
			get
			{
				if (!valuesAreLoaded)
					LoadValuesFromAasFile();

				return productGuid;
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Loads the strings from the AAS file.
		/// </summary>
		void LoadValuesFromAasFile()
		{
			// One native call fills all four cached values. A nonzero result throws before any
			// field is assigned, so a failed read leaves the previous values in place.
			Tracer.LogEntrance();
			// Get the product information (+ package name).
			var productCode = new StringBuilder(39);
			int language;
			int platform;
			// Each length variable passes the buffer capacity in and receives the written length
			// back, so it must equal the matching StringBuilder capacity.
			var productNameBuffer = new StringBuilder(255);
			var productNameLength = 255;
			var packageNameBuffer = new StringBuilder(255);
			var packageNameLength = 255;

			var result = NativeWindowsInstaller.MsiGetProductInfoFromScript(
				aasFile, productCode, out language, out platform,
				productNameBuffer, ref productNameLength, packageNameBuffer, ref packageNameLength);

			// Zero is success. Any other value is used directly as the Win32 error code of the
			// exception.
			if (result != 0)
			{
				if (Tracer.Enabled)
					Tracer.Log(
						"An exception occurred when getting the information from the script file '{0}', the error number is '{1}'.",
						aasFile, result.ToString());

				throw new Win32Exception(result);
			}

			packageName = packageNameBuffer.ToString();
			if (Tracer.Enabled)
				Tracer.Log("The Package Name is '{0}'.", packageName);


			// The product code comes back as a braced GUID string; the Guid constructor throws
			// FormatException if it is not one.
			productGuid = new Guid(productCode.ToString());
			if (Tracer.Enabled)
				Tracer.Log("The Product GUID is '{0}'.", productGuid.ToString("B"));

			productLanguage = language;
			if (Tracer.Enabled)
				Tracer.Log("The Product Language is '{0}'.", productLanguage.ToString());

			productName = productNameBuffer.ToString();
			if (Tracer.Enabled)
				Tracer.Log("The Product Name is '{0}'.", productName);
			Tracer.LogExit();
		}
		#endregion
	}
}
