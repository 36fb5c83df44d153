/*
 * Plain settable data holder with an identifier, display name and file name.
 */
namespace Dalnovik.SetupAssistant.Model
{
    public class Eula
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string FileName { get; set; }
    }
}
