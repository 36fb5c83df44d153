/*
 * Kinds of update package, numbered by position: Msu 0, Exe 1, Feature 2.
 */
namespace Dalnovik.SetupAssistant.Model
{
    internal enum UpdateType
    {
        Msu,
        Exe,
        Feature
    }
}
