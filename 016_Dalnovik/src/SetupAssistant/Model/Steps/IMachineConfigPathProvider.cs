/*
 * Exposes one read-only string, the machine config path, for steps to use.
 */
namespace Dalnovik.SetupAssistant.Model.Steps
{
    public interface IMachineConfigPathProvider
    {
        string MachineConfigPath { get; }
    }
}
