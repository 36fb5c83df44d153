namespace Dalnovik.OSDeploy
{
    /// <summary>
    /// The version stamp of a deployment directory, raised each time its content is updated.
    /// </summary>
    public class DirectoryVersionInfo
    {
        public int SourceVersion { get; set; }
    }
}
