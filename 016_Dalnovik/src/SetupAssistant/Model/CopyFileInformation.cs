/*
 * Holds one file path to copy, together with a flag saying whether an existing file may be
 * overwritten.
 */
namespace Dalnovik.SetupAssistant.Model
{
    internal class CopyFileInformation
    {
        public CopyFileInformation(string filePath, bool overwriteExisting)
        {
            FilePath = filePath;
            OverwriteExisting = overwriteExisting;
        }

        public string FilePath { get; set; }

        public bool OverwriteExisting { get; set; }
    }
}
