/*
 * Holds one ADK component's display name, the registry value name used as its Id, and whether it
 * was found installed.
 */
namespace Dalnovik.SetupAssistant.Model.Steps
{
    public class AdkComponent
    {
        public AdkComponent(string displayName, string id, bool isInstalled = false)
        {
            this.DisplayName = displayName;
            this.Id = id;
            this.IsInstalled = isInstalled;
        }

        public string DisplayName { get; set; }
        public string Id { get; set; }
        public bool IsInstalled { get; set; }
    }
}
