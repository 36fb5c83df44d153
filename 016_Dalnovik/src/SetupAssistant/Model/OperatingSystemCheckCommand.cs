/*
 * Check-only step that passes when the local operating system family is one of those listed in
 * CustomProperties. Validate first parses the XML into OsFamilies once, then compares each entry
 * with OperatingSystemInformation.FromLocal. If nothing matches, it fills StatusMessage from
 * WarningText.
 */
namespace Dalnovik.SetupAssistant.Model
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using Dalnovik.IO;
    using Dalnovik.Identity;

    #endregion

    [StepCommand(StepType.OperatingSystemCheck)]
    public class OperatingSystemCheckCommand : StepBase
    {
        private bool _customPropertiesRead;

        public OperatingSystemCheckCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            CommandExecutionAllowed = false;
            CommandButtonVisible = false;
            OsFamilies = new List<OperatingSystemFamily>();
        }

        /// <summary>
        /// Stays empty when CustomProperties is null or empty, and in that case Validate always
        /// fails.
        /// </summary>
        private List<OperatingSystemFamily> OsFamilies
        { get; set; }

        private string DisplayNames
        {
            get
            {
                // Two families give their display names joined as "X, Y".
                var names = OsFamilies.Select(i => OperatingSystemInformation.GetDisplayName(i));
                return string.Join(", ", names.ToArray());
            }
        }

        #region IStepCommand implementation

        protected internal override void Execute()
        {
        }

        protected internal override bool Validate()
        {
            var result = false;
            ParseCustomProperties();

            var osInfo = OperatingSystemInformation.FromLocal();

            foreach (var os in OsFamilies)
            {
                if (osInfo.OperatingSystemFamily == os)
                {
                    result = true;
                    break;
                }
            }

            if (!result)
                StatusMessage = string.Format(CultureInfo.InvariantCulture, WarningText, '●', osInfo.DisplayName, osInfo.ServicePackVersion, DisplayNames, Environment.NewLine);

            return result;
        }

        private void ParseCustomProperties()
        {
            // The flag is set only after parsing succeeds, so malformed XML or an unknown family
            // name throws again on each Validate call.
            if (!_customPropertiesRead)
            {
                if (!string.IsNullOrEmpty(CustomProperties))
                {
                    var custProps = new XmlDocument();
                    custProps.LoadXml(CustomProperties);
                    var nodes = custProps.SelectNodes("//OsFamily");
                    foreach (XmlElement node in nodes)
                    {
                        // Enum.Parse is case-sensitive here and throws ArgumentException for a
                        // name that is not an OperatingSystemFamily member.
                        var osFamily = (OperatingSystemFamily)Enum.Parse(typeof(OperatingSystemFamily), node.GetAttribute("Name"));
                        OsFamilies.Add(osFamily);
                    }
                }

                // This is also set when CustomProperties is empty, so the empty case is checked
                // only once.
                _customPropertiesRead = true;
            }
        }
        #endregion
    }
}
