/*
 * Defines the callback signature that receives a single file path string.
 */
namespace Dalnovik.IO
{
    public delegate void DirectoryChangedCallback(string file);
}
