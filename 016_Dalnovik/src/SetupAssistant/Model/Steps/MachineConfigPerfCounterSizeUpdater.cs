/*
 * Reads and rewrites the filemappingsize attribute at
 * configuration/system.diagnostics/performanceCounters in the machine.config file. The path is
 * resolved once in the constructor and is the only state kept. Update calls NeedsUpdate, which
 * relies on GetFileMappingSize, and only then calls SetFileMappingSize with the larger constant.
 * Each of these loads the file from disk on its own, so one Update reads it twice. A missing
 * element, missing attribute or non-integer value leaves the size at 0, which counts as needing an
 * update. XML load and save errors are not caught here.
 */
using System;
using System.Xml.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// This class updates the machine.config to accommodate the performance counters.
    /// Element in machine.config controls the size of memory used for performance counters
    /// system.diagnostics.performanceCounters.fileMappingSize
    /// Default size for .NET v4.0.30319 is 524288
    /// https://msdn.microsoft.com/en-us/library/system.diagnostics.performancecountersection.performancecountersection(v=vs.110).aspx
    /// Assuming machine.config places the system.diagnostics within configuration
    /// </summary>
    public class MachineConfigPerfCounterSizeUpdater
    {
        /// <summary>
        /// Threshold for NeedsUpdate: sizes at or below it are treated as too small.
        /// </summary>
        private const int DefaultFileMappingSize = 524288;

        /// <summary>
        /// Value written by Update, five times the default (5 × 524288 = 2621440).
        /// </summary>
        private const int CaltafenFileMappingSize = 2621440;

        /// <summary>
        /// Captured once, so the provider is consulted only at construction.
        /// </summary>
        private readonly string _machineConfigFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="MachineConfigPerfCounterSizeUpdater"/> class.
        /// </summary>
        /// <param name="machineConfigPathProvider">Provider for the machine.config path.</param>
        public MachineConfigPerfCounterSizeUpdater(IMachineConfigPathProvider machineConfigPathProvider)
        {
            _machineConfigFile = machineConfigPathProvider.MachineConfigPath;
            Tracer.Log("Using machine.config: '{0}'", _machineConfigFile);
        }

        /// <summary>
        /// Determines whether the machine.config needs to be updated.
        /// </summary>
        public bool NeedsUpdate()
        {
            int fileMappingSize;
            // GetFileMappingSize returns false only when the root element is not configuration.
            // Every other case returns true with a size, possibly 0.
            if (!GetFileMappingSize(out fileMappingSize))
            {
                Tracer.Log("Could not determine fileMappingSize, so not attempting update");
                return false;
            }

            // Worked cases: a missing attribute gives 0, so the update runs. Exactly 524288 also
            // updates. 1048576 is left alone, even though it is below the value Update would
            // write.
            if (fileMappingSize <= DefaultFileMappingSize)
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters/filemappingsize was only '{0}', so it will be increased", fileMappingSize);
                return true;
            }

            Tracer.Log("No need to update");
            return false;
        }

        /// <summary>
        /// Updates the machine.config fileMappingSize.
        /// </summary>
        public void Update()
        {
            // Rechecking here makes Update a no-op on an already enlarged file, so it can be
            // repeated.
            if (NeedsUpdate())
            {
                SetFileMappingSize(CaltafenFileMappingSize);
            }
        }

        /// <summary>
        /// Gets the file mapping size.
        /// </summary>
        /// <param name="fileMappingSize">Size of the file mapping.</param>
        public bool GetFileMappingSize(out int fileMappingSize)
        {
            // Preset to 0 so that every true return without a parsed value reports 0, which
            // NeedsUpdate treats as too small.
            fileMappingSize = 0;

            Tracer.Log("Looking for filemappingsize in '{0}'", _machineConfigFile);
            // Throws if the file is missing or not well-formed XML; the exception goes to the
            // caller.
            XDocument machineConfigDoc = XDocument.Load(_machineConfigFile);

            // On an XDocument, Element matches the root element by name, without a namespace.
            var configurationElement = machineConfigDoc.Element("configuration");
            if (configurationElement == null)
            {
                Tracer.Log("Machine.config has no configuration section (unexpected, so no update will be performed)");
                return false;
            }

            var diagnosticsElement = configurationElement.Element("system.diagnostics");
            if (diagnosticsElement == null)
            {
                Tracer.Log("Machine.config has no system.diagnostics, so it will be added");
                return true;
            }

            var performanceCountersElement = diagnosticsElement.Element("performanceCounters");
            if (performanceCountersElement == null)
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters does not exist, so it will be added");
                return true;
            }

            var fileMappingSizeAttribute = performanceCountersElement.Attribute("filemappingsize");
            if (fileMappingSizeAttribute == null)
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters does not contain filemappingsize, so it will be added");
                return true;
            }

            // On failure TryParse leaves fileMappingSize at 0, so a value such as "abc" leads to
            // an update.
            if (!int.TryParse(fileMappingSizeAttribute.Value, out fileMappingSize))
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters/filemappingsize was not an integer (unexpected), so it will be updated");
                return true;
            }

            Tracer.Log("Machine.config system.diagnostics/performanceCounters/filemappingsize is '{0}'", fileMappingSize);

            // True here means the out value is the size actually read from the file.
            return true;
        }

        /// <summary>
        /// Sets the file mapping size.
        /// </summary>
        /// <param name="fileMappingSize">Size of the file mapping.</param>
        public void SetFileMappingSize(int fileMappingSize)
        {
            Tracer.Log("Updating machine.config and setting fileMappingSize to '{0}'.", fileMappingSize);
            // Reloads from disk rather than reusing the document read by GetFileMappingSize.
            XDocument machineConfigDoc = XDocument.Load(_machineConfigFile);

            var configurationElement = machineConfigDoc.Element("configuration");
            if (configurationElement == null)
            {
                Tracer.Log("Machine.config has no configuration section (unexpected, so no update will be performed)");
                return;
            }

            var diagnosticsElement = configurationElement.Element("system.diagnostics");
            if (diagnosticsElement == null)
            {
                Tracer.Log("Machine.config has no system.diagnostics, so it will be added");
                // New elements are appended as the last child of their parent.
                diagnosticsElement = new XElement("system.diagnostics");
                configurationElement.Add(diagnosticsElement);
            }

            var performanceCountersElement = diagnosticsElement.Element("performanceCounters");
            if (performanceCountersElement == null)
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters does not exist, so it will be added");
                performanceCountersElement = new XElement("performanceCounters");
                diagnosticsElement.Add(performanceCountersElement);
            }

            var fileMappingSizeAttribute = performanceCountersElement.Attribute("filemappingsize");
            if (fileMappingSizeAttribute == null)
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters does not contain filemappingsize, so it will be added with size '{0}'", fileMappingSize);
                // The lowercase name must match the one read in GetFileMappingSize, or later
                // checks would not find the attribute.
                fileMappingSizeAttribute = new XAttribute("filemappingsize", fileMappingSize);
                performanceCountersElement.Add(fileMappingSizeAttribute);
            }
            else
            {
                Tracer.Log("Machine.config system.diagnostics/performanceCounters filemappingsize set to: '{0}'", fileMappingSize);
                // SetValue writes the integer as its XML string form.
                fileMappingSizeAttribute.SetValue(fileMappingSize);
            }

            // Writes the whole document back over the same file; nothing is saved on the early
            // return above.
            machineConfigDoc.Save(_machineConfigFile);
        }
    }
}
