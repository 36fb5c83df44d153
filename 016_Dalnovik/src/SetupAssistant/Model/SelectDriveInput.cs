/*
 * Carries a single drive letter as a plain settable string property.
 */
namespace Dalnovik.SetupAssistant.Model
{
    public class SelectDriveInput
    {
        public string DriveLetter { get; set; }
    }
}
