namespace Dalnovik.IO
{
    /// <summary>
    /// Called when a file in a watched directory has changed.
    /// </summary>
    /// <param name="file">The changed file.</param>
    public delegate void DirectoryChangedCallback(string file);
}
