namespace Dalnovik.Security.License
{
	using System.Collections.Generic;
	using System.IO;
	using Dalnovik.Diagnostics;
	using Dalnovik.Exceptions;
	using Dalnovik.IO;

	/// <summary>
	/// ILicensePersistence implementation which used relatice path to Ini file.
	/// </summary>
	public class IniFileLicensePersistence : ILicensePersistence
	{
		private readonly string _fileName;

		/// <summary>
		/// Create new instance of license persistence which is using relative path to ini file.
		/// </summary>
		/// <param name="fileName"></param>
		public IniFileLicensePersistence(string fileName)
		{
			Tracer.LogEntrance(fileName);
			_fileName = fileName;
			Tracer.LogExit();
		}

		/// <summary>
		/// Save license properties in ini file path.
		/// </summary>
		/// <param name="productName"></param>
		/// <param name="productDescription"></param>
		/// <param name="properties"></param>
		public void SaveProperties(string productName, string productDescription, Dictionary<string, string> properties)
		{
			Tracer.LogEntrance(productName, productDescription, properties);

			// This only writes keys. Keys already in the section that are not in properties stay
			// in place.
			var iniFile = new IniFile(_fileName);

			foreach (var kvp in properties)
			{
				iniFile.Write(productName, kvp.Key, kvp.Value);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Load license properties.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public Dictionary<string, string> LoadProperties(string productName)
		{
			Tracer.LogEntrance(productName);
			Dictionary<string, string> result;
			// A missing file is an error here, whereas Exists just returns false.
			if (File.Exists(_fileName))
			{
				var iniFile = new IniFile(_fileName);

				// Each product has its own section, named after the product, in the same file.
				result = iniFile.GetSection(productName);

			}
			else
			{
				var ex = new LicenseMissingException("Could not find license file " + _fileName);
				throw Tracer.LogExit(ex);
			}
			return Tracer.LogExit(result);
		}

		/// <summary>
		/// Return true if one or more lincense properties exist in ini file.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public bool Exists(string productName)
		{
			var result = false;
			if (File.Exists(_fileName))
			{
				var iniFile = new IniFile(_fileName);
				// Returns true as soon as the section exists, even if it holds no license values.
				result = iniFile.SectionExists(productName);
			}

			return result;
		}

	}
}
