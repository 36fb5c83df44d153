/*
 * Names registry roots by their Win32 predefined key handle values, plus zero for
 * CurrentUserOrLocalMachine, which is not a handle value.
 */
namespace Dalnovik.IO
{
    public enum Hive
    {
        CurrentUserOrLocalMachine = 0,

        /// <summary>
        /// unchecked is needed because 0x80000002 exceeds int.MaxValue; it is stored as the
        /// negative int -2147483646.
        /// </summary>
        LocalMachine = unchecked((int)0x80000002),

        CurrentUser = unchecked((int)0x80000001),

        ClassesRoot = unchecked((int)0x80000000),

        Users = unchecked((int)0x80000003),
    }
}
