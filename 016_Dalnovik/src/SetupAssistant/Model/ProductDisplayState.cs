namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// What a product window shows: the list of its components, or the steps of the current one.
    /// </summary>
    public enum ProductDisplayState
    {
        ComponentMenu,
        CurrentComponentInstallation
    }
}
