namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// Specifies what action to take when comparing read value to expected value.
    /// Since reading registry can either add or remove they each have their own action.
    /// </summary>
    public enum ReservationAction
    {
        /// <summary>
        /// Add is zero, so an uninitialised action reads as Add.
        /// </summary>
        Add,
        Remove
    }
}
