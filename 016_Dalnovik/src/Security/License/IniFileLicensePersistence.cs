/*
 * Keeps license key/value pairs in an INI file, using the product name as the section and each
 * property as a key in it. The constructor only stores the path, so a missing file shows up later:
 * LoadProperties throws LicenseMissingException, while Exists just returns false.
 */
using System.Collections.Generic;
using System.IO;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.IO;

namespace Dalnovik.Security.License
{
  public class IniFileLicensePersistence : ILicensePersistence
  {
    private readonly string _fileName;

    public IniFileLicensePersistence(string fileName)
    {
      Tracer.LogEntrance(fileName);
      _fileName = fileName;
      Tracer.LogExit();
    }

    public void SaveProperties(string productName, string productDescription, Dictionary<string, string> properties)
    {
      Tracer.LogEntrance(productName, productDescription, properties);

      IniFile iniFile = new IniFile(_fileName);
      foreach (KeyValuePair<string, string> kvp in properties)
      {
        // Each pair is written on its own, so keys already in the section that are not in the
        // dictionary are not removed here.
        iniFile.Write(productName, kvp.Key, kvp.Value);
      }
      Tracer.LogExit();
    }

    public Dictionary<string, string> LoadProperties(string productName)
    {
      Tracer.LogEntrance(productName);
      Dictionary<string, string> result;
      if (File.Exists(_fileName))
      {
        IniFile file = new IniFile(_fileName);
        result = file.GetSection(productName);
      }
      else
      {
        // A missing file is turned into a license-specific exception so callers can tell it apart
        // from other I/O failures.
        var exception = new LicenseMissingException("Could not find license file " + _fileName);
        Tracer.LogExit(exception);
        throw exception;
      }
      Tracer.LogExit(result);
      return result;
    }

    public bool Exists(string productName)
    {
      bool result = false;
      if (File.Exists(_fileName))
      {
        IniFile file = new IniFile(_fileName);
        // Exists does not throw on a missing file; it reports true only when the file exists and
        // the section is found.
        result = file.SectionExists(productName);
      }
      return result;
    }
  }
}
