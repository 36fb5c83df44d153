namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// The notice a Billboard shows; it decides what activating the billboard opens.
    /// </summary>
    public enum BillboardState
    {
        None,
        NewVersion,
        Advertisement,
        TrialExpired,
        TrialExpiresSoon,
        Trial
    }
}
