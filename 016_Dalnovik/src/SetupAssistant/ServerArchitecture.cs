/*
 * Architecture values with explicit numbers, so reordering the members keeps each value.
 */
namespace Dalnovik.SetupAssistant
{
    public enum ServerArchitecture
    {
        x86 = 0,
        x64 = 1,
        Unknown = 2,
        Undefined = 3
    }
}
