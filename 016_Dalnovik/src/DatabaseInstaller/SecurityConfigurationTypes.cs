/*
 * Names the reporting security setups; SecurityManager keeps one permission entry each for
 * Inventory and Command.
 */
namespace Dalnovik.DatabaseInstaller
{
    public enum SecurityConfigurationTypes
    {
        None,
        Inventory,
        Command
    }
}
