using System.Globalization;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// The choice between the legacy and the newer MDT, made in the step itself and kept in the
    /// input property LegacyMdtVersionSelected ("True"/"False") for the steps that depend on it.
    /// Its initial value is the attribute of that name.
    /// </summary>
    [StepCommand(StepType.SelectMdtVersion)]
    public class SelectMdtVersionCommand : StepBase
    {
        private const string LegacyMdtVersionSelectedKey = "LegacyMdtVersionSelected";

        public SelectMdtVersionCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            // The choice is made with the step's own options; there is no action to run.
            CommandExecutionAllowed = false;
            CommandButtonVisible = false;
        }

        public bool LegacyMdtVersionSelected
        {
            get
            {
                bool legacy;
                return bool.TryParse(GetInputProperty(LegacyMdtVersionSelectedKey), out legacy) ? legacy : GetProperty(LegacyMdtVersionSelectedKey, false);
            }
            set { InputProperties[LegacyMdtVersionSelectedKey] = value.ToString(CultureInfo.InvariantCulture); }
        }

        protected internal override void Execute()
        {
        }

        /// <summary>
        /// A version is always chosen. The choice is stored, the initial one included, so that the
        /// steps taking it as an output find it.
        /// </summary>
        protected internal override bool Validate()
        {
            LegacyMdtVersionSelected = LegacyMdtVersionSelected;
            return true;
        }
    }
}
