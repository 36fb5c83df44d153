/*
 * Builds the full path of the machine.config file for the running runtime, computed anew on each
 * read of the property. It starts from the parent of the system folder and appends Microsoft.NET,
 * then Framework, plus a 64 suffix when LocalComputerInformation reports Amd64. It then adds a
 * version folder built from Environment.Version, and finally Config and machine.config. The file's
 * existence is not checked.
 */
using System;
using System.Globalization;
using System.IO;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    public class MachineConfigPathProvider : IMachineConfigPathProvider
    {
        public string MachineConfigPath
        {
            get
            {
                // GetDirectoryName of the system folder yields its parent directory, which is the
                // base the .NET folders are combined onto.
                string machineConfigPath = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System));

                // This should never happen, but the compiler complains so we better fix it.
                if (machineConfigPath == null)
                {
                    throw new InvalidOperationException();
                }

                machineConfigPath = Path.Combine(machineConfigPath, "Microsoft.NET");
                machineConfigPath = Path.Combine(machineConfigPath, "Framework");
                if (LocalComputerInformation.ProcessorArchitecture == Identity.ProcessorArchitecture.Amd64)
                {
                    // Appending to the string turns the last segment Framework into Framework64;
                    // it must happen before the version folder is combined on.
                    machineConfigPath += "64";
                }

                // Only Major, Minor and Build are used, so the revision is dropped: a version
                // 4.0.30319.42000 gives the folder v4.0.30319.
                Version version = Environment.Version;
                // Version is v4.0.30319
                machineConfigPath = Path.Combine(machineConfigPath, string.Format(CultureInfo.InvariantCulture, "v{0}.{1}.{2}", version.Major, version.Minor, version.Build));
                machineConfigPath = Path.Combine(machineConfigPath, "Config");
                machineConfigPath = Path.Combine(machineConfigPath, "machine.config");

                return machineConfigPath;
            }
        }
    }
}
