using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using System.ComponentModel;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
	/// <summary>
	/// Represents the information from a Windows Installer Script (.AAS) file.
	/// </summary>
	public class WindowsInstallerScript
	{
		/// <summary>
		/// The fully qualified path to the .AAS file.
		/// </summary>
		readonly string aasFile;
		/// <summary>
		/// Indicates whether the script's data has been loaded.
		/// </summary>
		readonly bool valuesAreLoaded;
		/// <summary>
		/// Storage for the <see cref="WindowsInstallerScript.PackageName"/> property.
		/// </summary>
		string packageName;
		/// <summary>
		/// Storage for the <see cref="WindowsInstallerScript.ProductGuid"/> property.
		/// </summary>
		Guid productGuid;
		/// <summary>
		/// Storage for the <see cref="WindowsInstallerScript.ProductLocale"/> property.
		/// </summary>
		int productLanguage;
		/// <summary>
		/// Storage for the <see cref="WindowsInstallerScript.ProductName"/> property.
		/// </summary>
		string productName;


		/// <summary>
		/// Initializes a new instance of the <see cref="WindowsInstallerScript" /> class with the specified file.
		/// </summary>
		/// <param name="pathToScriptFile">The fully qualified path to the script (.AAS) file to load the information from.</param>
		/// <exception cref="ArgumentException">The specified script file does not exist.</exception>
		public WindowsInstallerScript(string pathToScriptFile)
		{
			valuesAreLoaded = false;

			// The file is checked once, here. Later loads can still fail if it is removed or
			// unreadable after construction.
			if (!System.IO.File.Exists(pathToScriptFile))
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The Windows Installer Script file '{0}' does not exist.", pathToScriptFile), pathToScriptFile);

			aasFile = pathToScriptFile;
		}

		/// <summary>
		/// Gets the product name that is displayed on the title bar of the Windows Installer's dialogs.
		/// </summary>
		public string ProductName
		{
			get
			{
				// Every property getter loads the script first while the flag is unset, so a
				// getter can throw Win32Exception.
				if (!valuesAreLoaded)
					LoadValuesFromAasFile();
				return productName;
			}
		}

		/// <summary>
		/// Gets the language ID of the package.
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
		/// Gets the package name (.MSI) that should be used as input to the compiler.
		/// </summary>
		/// <remarks>
		/// This string typically has eight characters with a 3-character extension (.MSI).  Any code that uses this value should always
		/// check whether <see cref="ProductName"/> is null or an empty string, and in that case default to an eight-character prefix of the
		/// <see cref="ProductName"/>, followed by the <b>.MSI</b> extension.
		/// </remarks>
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
		/// Gets the GUID of the product.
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

		/// <summary>
		/// Loads the information from the script file into this object.
		/// </summary>
		/// <exception cref="Win32Exception">
		/// An exception occurred when loading the values from the script file.
		/// </exception>
		void LoadValuesFromAasFile()
		{
			Tracer.LogEntrance();

			// Get the product GUID
			StringBuilder guid = new StringBuilder(39);

			// Get the product name
			StringBuilder productName = new StringBuilder(255);
			// The size is passed by reference: on input it is the most characters the buffer
			// accepts, and the call may overwrite it.
			int productNameSize = productName.Capacity;

			// Get the artwork name or xml file name in the case where this is a merge module project
			StringBuilder package = new StringBuilder(255);
			int packageNameSize = package.Capacity;

			int pLangId;
			int pResult;
			// The native call fills the three buffers and the language ID. Nothing is stored on
			// this object unless it returns 0.
			int resultCode = NativeWindowsInstaller.MsiGetProductInfoFromScript(
													aasFile, guid, out pLangId, out pResult,
													productName, ref productNameSize, package, ref packageNameSize);

			// Any nonzero result is a Windows Installer error code. Win32Exception turns it into
			// the matching system message.
			if (resultCode != 0)
			{
				if (Tracer.Enabled) Tracer.Log("An exception occurred when getting the information from the script file '{0}', the error number is '{1}'.", aasFile, resultCode.ToString());
				
				throw new Win32Exception(resultCode);
			}
			
			packageName = package.ToString();
			if (Tracer.Enabled) Tracer.Log("The Package Name is '{0}'.", packageName);
			
			// The Guid constructor accepts the braced form the call returns. Any other text throws
			// FormatException here.
			productGuid = new Guid(guid.ToString());
			// Format "B" logs the GUID in braces, matching the form read from the script.
			if (Tracer.Enabled) Tracer.Log("The Product GUID is '{0}'.", productGuid.ToString("B"));
			
			productLanguage = pLangId;
			if (Tracer.Enabled) Tracer.Log("The Product Language is '{0}'.", productLanguage.ToString());
			
			this.productName = productName.ToString();
			if (Tracer.Enabled) Tracer.Log("The Product Name is '{0}'.", this.productName);

			Tracer.LogExit();
		}
	}
}
