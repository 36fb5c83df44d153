using System;

namespace Dalnovik.DirectoryObjectPicker
{
    /// <summary>
    /// The kinds of object the picker shows.
    /// </summary>
    [Flags]
    public enum ObjectTypes
    {
        Users = 0x1,
        Computers = 0x2
    }
}
