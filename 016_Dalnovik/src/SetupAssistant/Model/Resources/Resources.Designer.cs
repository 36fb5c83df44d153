namespace Dalnovik.SetupAssistant.Model.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The task sequence snippets (MDT XML) that the task sequence updaters add, from
    /// Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Dalnovik.SetupAssistant.Model.Resources.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string TaskSequenceCaptureUserStateCondition
        {
            get { return ResourceManager.GetString("TaskSequenceCaptureUserStateCondition", Culture); }
        }

        internal static string TaskSequenceUpdateLockScreen
        {
            get { return ResourceManager.GetString("TaskSequenceUpdateLockScreen", Culture); }
        }

        internal static string TaskSequenceUpdateUnLockScreen
        {
            get { return ResourceManager.GetString("TaskSequenceUpdateUnLockScreen", Culture); }
        }
    }
}
