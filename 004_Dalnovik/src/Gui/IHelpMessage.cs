/*
 * Exposes read-only help text for implementing types.
 */
namespace Dalnovik.Gui
{
    public interface IHelpMessage
    {
        string HelpMessage { get; }
    }
}
